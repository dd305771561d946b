// Stand-in for the report site, which this machine cannot reach: an HTTP server on 127.0.0.1 that
// takes the POST of BugReportClient.Send and stores each report in a folder.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace JtdxAutoCq.Stubs
{
    internal static class ReportSite
    {
        [DataContract] private sealed class Report { [DataMember(Name = "requestId")] public string RequestId; [DataMember(Name = "schema")] public int Schema; }

        /// <summary>
        /// A body that is not report JSON with a requestId gets 400; a good one is stored as
        /// REQUESTID.json and answered with 201 and the report's number, ACQ-REQUESTID.
        /// </summary>
        internal static int Run(int port, string folder)
        {
            Directory.CreateDirectory(folder);
            string prefix = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Report site stand-in on " + prefix + ", storing in " + folder + ". Set AUTOCQ_REPORTS_URL=" + prefix + "api/autocq/reports");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                byte[] body;
                using (var input = new MemoryStream()) { context.Request.InputStream.CopyTo(input); body = input.ToArray(); }
                Report report = null;
                try { report = (Report)new DataContractJsonSerializer(typeof(Report)).ReadObject(new MemoryStream(body)); }
                catch (SerializationException) { }
                bool good = context.Request.HttpMethod == "POST" && report != null && !string.IsNullOrEmpty(report.RequestId) && report.RequestId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
                if (good) File.WriteAllBytes(Path.Combine(folder, report.RequestId + ".json"), body);
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + (good ? " stored ACQ-" + report.RequestId + " (schema " + report.Schema + ")" : " refused"));
                byte[] answer = Encoding.UTF8.GetBytes(good ? "{\"number\":\"ACQ-" + report.RequestId + "\"}" : "{\"error\":\"not a report\"}");
                context.Response.StatusCode = good ? 201 : 400;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}

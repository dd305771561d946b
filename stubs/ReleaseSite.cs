// Stand-in for GitHub's release API, which this machine cannot reach: an HTTP server on 127.0.0.1
// that answers UpdateClient.Check with one release built from its arguments and serves its archive.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace JtdxAutoCq.Stubs
{
    internal static class ReleaseSite
    {
        [DataContract] private sealed class Release { [DataMember(Name = "tag_name")] public string Tag; [DataMember(Name = "body")] public string Body; [DataMember(Name = "assets")] public Asset[] Assets; }
        [DataContract] private sealed class Asset { [DataMember(Name = "name")] public string Name; [DataMember(Name = "size")] public long Size; [DataMember(Name = "browser_download_url")] public string Address; [DataMember(Name = "digest")] public string Digest; }

        /// <summary>
        /// Zips folder, then answers GET /repos/zenvera/jtdx-autocq/releases/latest and the archive's
        /// address until stopped.
        /// </summary>
        internal static int Run(int port, string version, string notesFile, string folder)
        {
            string name = "JTDX-AutoCQ-" + version + ".zip", archive = Path.Combine(Path.GetTempPath(), "autocq-release-" + Guid.NewGuid().ToString("N") + ".zip");
            ZipFile.CreateFromDirectory(folder, archive);
            byte[] zip = File.ReadAllBytes(archive);
            File.Delete(archive);
            string prefix = "http://127.0.0.1:" + port + "/";
            var release = new Release { Tag = "v" + version, Body = File.ReadAllText(notesFile), Assets = new[] { new Asset { Name = name, Size = zip.Length,
                Address = prefix + "download/" + name, Digest = "sha256:" + BitConverter.ToString(SHA256.Create().ComputeHash(zip)).Replace("-", "").ToLowerInvariant() } } };
            byte[] answer;
            using (var json = new MemoryStream()) { new DataContractJsonSerializer(typeof(Release)).WriteObject(json, release); answer = json.ToArray(); }
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Release site stand-in on " + prefix + ": " + release.Tag + ", " + name + " (" + zip.Length + " bytes). Set AUTOCQ_UPDATES_URL=" + prefix.TrimEnd('/'));
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath;
                // The request method is not checked, so any method on these two paths gets 200,
                // and every other path gets a bare 404 with no body, where GitHub answers 404 with
                // a JSON error message.
                byte[] body = path == "/repos/zenvera/jtdx-autocq/releases/latest" ? answer : path == "/download/" + name ? zip : null;
                Console.WriteLine(context.Request.HttpMethod + " " + path + (body == null ? " 404" : " 200"));
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.ContentType = body == answer ? "application/json" : "application/octet-stream";
                if (body != null) { context.Response.ContentLength64 = body.Length; context.Response.OutputStream.Write(body, 0, body.Length); }
                context.Response.Close();
            }
        }
    }
}

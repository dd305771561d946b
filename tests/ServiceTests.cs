/*
 * End-to-end tests for the service features: update check and download, the bug report and its
 * snapshot, the about dialog, the guide, logbook reading and refusal of an unexpected JTDX build.
 * LocalSite plays the remote server on loopback, and environment variables point the program at
 * it. Transport replaces the network entirely for the update client. Forms are driven through the
 * Ui helpers, which pump events until the expected text appears. Dispose closes every form and
 * restores the two URL variables after each test, so one test's redirection never leaks into the
 * next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JtdxAutoCq
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that answers from the test's own handler and keeps the bodies
    /// it was sent.
    /// </summary>
    internal sealed class LocalSite : IDisposable
    {
        /// <summary>
        /// Shared by the constructor and the accept thread. Closing it in Dispose is what ends that
        /// thread.
        /// </summary>
        private readonly HttpListener listener = new HttpListener();
        internal readonly string Url;
        /// <summary>
        /// Request bodies in arrival order, locked because the accept thread writes them.
        /// </summary>
        internal readonly List<string> Bodies = new List<string>();

        internal LocalSite(Func<string, byte[]> answer)
        {
            // Binding a TcpListener to port 0 lets the system pick a free port, which is then
            // released for HttpListener to claim.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start(); int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        // Serves one request at a time. The body is recorded before answering, so
                        // it is already in Bodies when the client sees the reply.
                        HttpListenerContext context = listener.GetContext();
                        lock (Bodies) Bodies.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                        byte[] body = answer(context.Request.Url.AbsolutePath);
                        // A null answer from the handler becomes a 404 with an empty body.
                        context.Response.StatusCode = body == null ? 404 : 200;
                        if (body != null) context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); }
    }

    public class ServiceTests : IDisposable
    {
        /// <summary>
        /// The original values are captured once, so Dispose can put them back whatever a test set.
        /// </summary>
        private static readonly string Updates = Environment.GetEnvironmentVariable("AUTOCQ_UPDATES_URL"), Reports = Environment.GetEnvironmentVariable("AUTOCQ_REPORTS_URL");

        public void Dispose()
        {
            Ui.CloseAll();
            Environment.SetEnvironmentVariable("AUTOCQ_UPDATES_URL", Updates);
            Environment.SetEnvironmentVariable("AUTOCQ_REPORTS_URL", Reports);
        }

        private static byte[] Zip(string name, string text)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen is true, so the archive can be disposed, which writes its directory,
                // before the stream is copied out.
                using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, true))
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write(text);
                return memory.ToArray();
            }
        }

        private static string Release(byte[] zip, string address, string digest = null)
        {
            // Without an explicit digest, it is the lowercase hex SHA-256 of the archive, so the
            // release entry matches the bytes served.
            digest = digest ?? BitConverter.ToString(SHA256.Create().ComputeHash(zip)).Replace("-", "").ToLowerInvariant();
            // Builds a release response with a tag, Markdown notes in two language sections and
            // one asset giving its size, download address and sha256 digest.
            return "{\"tag_name\":\"v0.9.17\",\"body\":\"## Что нового\\n\\n- **Очередь**\\n\\n## English\\n\\n- Queue\",\"assets\":[{\"name\":\"JTDX-AutoCQ-0.9.17.zip\",\"size\":"
                + zip.Length + ",\"browser_download_url\":\"" + address + "\",\"digest\":\"sha256:" + digest + "\"}]}";
        }

        /// <summary>
        /// Fake transport: Read returns Answer and Download writes Archive, whatever URL or limit
        /// is given.
        /// </summary>
        private sealed class Transport : IUpdateTransport
        {
            internal string Answer; internal byte[] Archive;
            public byte[] Read(string url, int maximumBytes) { return Encoding.UTF8.GetBytes(Answer); }
            public void Download(string url, string file, int maximumBytes, Action<UpdateDownloadProgress> progress) { File.WriteAllBytes(file, Archive); }
        }

        [Fact] // Job 20: «Обновления» finds the newer release, downloads it with its checksum checked, and the start-up check announces it.
        public void UpdatesFindDownloadAndAnnounceTheNewRelease()
        {
            byte[] zip = Zip("readme.txt", "0.9.17");
            string directory = Path.Combine(Ui.NewHome(), "updates");
            LocalSite site = null;
            // The handler refers to site, which is assigned only when the constructor returns.
            // site.Url is read when a request arrives, after that assignment.
            using (site = new LocalSite(path => path == "/repos/zenvera/jtdx-autocq/releases/latest" ? Encoding.UTF8.GetBytes(Release(zip, site.Url + "/a.zip")) : path == "/a.zip" ? zip : null))
            {
                Environment.SetEnvironmentVariable("AUTOCQ_UPDATES_URL", site.Url);
                MainForm form = Ui.Show(false);
                // The dialog reuses the form's own update client, so the form's later start-up
                // check sees the release this dialog found.
                var dialog = new UpdateDialog((UpdateClient)Ui.Get(form, "updateClient"), new AppPreferences(), new AppPreferencesStore(null), directory, "/tmp/jtdx.exe", false, delegate { }, null);
                dialog.Show();
                Label notice = (Label)Ui.Get(dialog, "notice");
                Ui.Click(dialog, "Проверить обновления");
                Ui.Pump(() => notice.Text.StartsWith("Доступна"));
                Assert.Equal("Доступна версия 0.9.17. Скачайте её, затем нажмите «Обновить и перезапустить».", notice.Text);
                // The notes keep only the first language section, with the Markdown heading and
                // bold markers removed.
                Assert.Equal("Что нового\r\n\r\n- Очередь", ((TextBox)Ui.Get(dialog, "notes")).Text.Replace(Environment.NewLine, "\r\n"));
                Ui.Click(dialog, "Скачать");
                Ui.Pump(() => notice.Text.StartsWith("Готово"));
                Assert.StartsWith("Готово к установке: версия 0.9.17. Контрольная сумма проверена.", notice.Text);
                // The download is unpacked into a directory named after the version.
                Assert.Equal("0.9.17", File.ReadAllText(Path.Combine(directory, "AutoCQ-0.9.17", "readme.txt")));

                // Setting the private nextAutomaticUpdate to now makes the form's start-up check
                // run at once. It should then relabel the button and record the version as
                // announced.
                typeof(MainForm).GetField("nextAutomaticUpdate", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(form, DateTime.UtcNow);
                Button updates = (Button)Ui.Get(form, "updatesButton");
                Ui.Pump(() => updates.Text != "Обновления");
                Assert.Equal("Обновить: 0.9.17", updates.Text);
                Assert.Equal("0.9.17", ((AppPreferences)Ui.Get(form, "preferences")).NotifiedVersion);
            }
        }

        [Fact] // A release without a checksum is refused, and an archive that does not match it is deleted.
        public void UpdateClientRefusesUncheckedArchives()
        {
            byte[] zip = Zip("readme.txt", "x");
            // Renaming the digest key leaves the release without a checksum, and Check must refuse
            // it.
            var transport = new Transport { Answer = Release(zip, "x").Replace("\"digest\"", "\"other\""), Archive = zip };
            var client = new UpdateClient("0.9.16", transport);
            Assert.Throws<InvalidDataException>(() => client.Check());
            // The digest here cannot match the archive, so Check succeeds, but Download must
            // reject the file.
            transport.Answer = Release(zip, "x", new string('0', 64));
            AvailableUpdate release = client.Check();
            string directory = Path.Combine(Ui.NewHome(), "updates");
            var stages = new List<UpdateDownloadStage>();
            var refused = Assert.Throws<InvalidDataException>(() => client.Download(release, directory, p => stages.Add(p.Stage)));
            Assert.Equal("Контрольная сумма архива не совпала. Файл удалён, повторите загрузку.", refused.Message);
            Assert.Empty(Directory.GetFileSystemEntries(directory));
            // The progress stages prove that verification ran after the file was prepared and
            // before it was deleted.
            Assert.Equal(new[] { UpdateDownloadStage.Preparing, UpdateDownloadStage.Verifying }, stages.ToArray());
        }

        [Fact] // The installer gets the program's arguments back whole: Windows quoting rules.
        public void QuoteKeepsBackslashesAndQuotes()
        {
            Assert.Equal("\"C:\\JTDX 64\\bin\\jtdx.exe\"", UpdateClient.Quote(@"C:\JTDX 64\bin\jtdx.exe"));
            // A trailing backslash is doubled, so it does not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            Assert.Equal("\"C:\\dir\\\\\"", UpdateClient.Quote(@"C:\dir\"));
            // A run of n backslashes before a quote becomes 2n+1 followed by the quote. The single
            // backslash before the inner quote becomes three.
            Assert.Equal("\"say \\\\\\\"hi\\\"\"", UpdateClient.Quote("say \\\"hi\""));
        }

        [Fact] // Job 21: «Сообщить об ошибке» collects the 20-minute snapshot and support stores the report.
        public void BugReportIsSentToSupport()
        {
            using (var site = new LocalSite(path => path == "/reports" ? Encoding.UTF8.GetBytes("{}") : null))
            {
                Environment.SetEnvironmentVariable("AUTOCQ_REPORTS_URL", site.Url + "/reports");
                Ui.NewHome();
                MainForm form = Ui.Show(false);
                // ShowBugReport opens the dialog, which first collects its snapshot in the
                // background. Sending is possible only once the status says it is ready.
                Ui.Call(form, "ShowBugReport");
                var dialog = (BugReportDialog)Ui.Get(form, "reportDialog");
                Label status = (Label)Ui.Get(dialog, "status");
                Ui.Pump(() => status.Text.StartsWith("Снимок готов"));
                ((TextBox)Ui.Get(dialog, "subject")).Text = "Очередь";
                ((TextBox)Ui.Get(dialog, "description")).Text = "Станция пропущена.";
                Ui.Click(dialog, "Отправить в поддержку");
                Ui.Pump(() => status.Text.StartsWith("Отчёт принят"));
                string body = site.Bodies.Single();
                // The request id is taken from the sent JSON, and the status must show it after
                // the ACQ- prefix.
                string id = System.Text.RegularExpressions.Regex.Match(body, "\"requestId\":\"(\\w+)\"").Groups[1].Value;
                Assert.Equal("Отчёт принят поддержкой." + Environment.NewLine + "ACQ-" + id, status.Text);
                Assert.Contains("\"title\":\"Очередь\"", body);
                Assert.Contains("Нажмите «1. Подготовить»", body);
            }
        }

        [Fact] // The GitHub draft carries title and body, and falls back to the clipboard when too long.
        public void DraftUrlCarriesTheDescriptionUnlessTooLong()
        {
            // IssueBody trims the description and adds the version and report id.
            string body = BugReportClient.IssueBody(" Станция пропущена. ", "0.9.16", "ACQ-1");
            Assert.Contains("Станция пропущена.\n", body);
            Assert.Contains("ACQ-1", body);
            Assert.Equal("https://github.com/zenvera/jtdx-autocq/issues/new?title=A%20b&body=" + Uri.EscapeDataString(body), BugReportClient.DraftUrl("A b", body));
            // 2000 Cyrillic letters escape to 12000 characters, making the address too long, so
            // DraftUrl returns null.
            Assert.Null(BugReportClient.DraftUrl("A", new string('я', 2000)));
        }

        [Fact] // The snapshot keeps only the 20 minutes before the click and removes private details.
        public void BugReportCaptureKeepsTheWindowAndRedacts()
        {
            string home = Ui.NewHome(), state = Path.Combine(home, "state"), profile = Path.Combine(home, "profile");
            Directory.CreateDirectory(state); Directory.CreateDirectory(profile);
            // The click time sets the window: the 20 minutes before it are kept.
            var click = new DateTimeOffset(2026, 3, 10, 12, 40, 0, TimeSpan.Zero);
            // The first line is 30 minutes old and the last is after the click, so both must be
            // dropped. The file path and the endpoint and bytes details must be removed from the
            // lines kept.
            File.WriteAllText(Path.Combine(state, "runtime.log"), string.Join("\n",
                "2026-03-10T12:10:00.0000000+00:00 too old",
                "2026-03-10T12:30:00.0000000+00:00 Файл /home/op/log.adi не найден",
                "2026-03-10T12:31:00.0000000+00:00 TX COMMAND Reply endpoint=127.0.0.1:5000 bytes=AD-BC",
                "2026-03-10T12:41:00.0000000+00:00 after the click") + "\n");
            // From the JTDX log, the decode line and the Halt Tx line are kept with normalised UTC
            // timestamps, and the setting line is dropped.
            File.WriteAllText(Path.Combine(profile, "202603_ALL.TXT"), string.Join("\n",
                "20260310_123500  -10  0.1 1350 ~ CQ W2ABC FN31",
                "20260310_123501.000(0) Some setting changed",
                "20260310_123502.000(0) Halt Tx triggered at RX: UDP request") + "\n");
            BugReportData report = new BugReportCapture(click, "0.9.16", "2.2.160-32A-rc10", new Dictionary<string, string>(), state, profile).Read();
            Assert.Equal("2026-03-10T12:30:00.000Z Файл [details removed]\n2026-03-10T12:31:00.000Z TX COMMAND Reply", report.AutoCqLog);
            Assert.Equal("2026-03-10T12:35:00.000Z -10  0.1 1350 ~ CQ W2ABC FN31\n2026-03-10T12:35:02.000Z (0) Halt Tx triggered at RX: UDP request", report.JtdxLog);
            // Limited stays false because nothing was cut for size.
            Assert.False(report.Limited);
        }

        private static void Follow(LinkLabel link)
        {
            typeof(LinkLabel).GetMethod("OnLinkClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        }

        [Fact] // Job 22: AboutDialog, which the ZENVERA link and tray item open, shows the version and its links.
        public void AboutDialogShowsVersionAndLinks()
        {
            // The version passed in is shown as given.
            var about = new AboutDialog("0.9.16");
            about.Show();
            Assert.Equal("Версия 0.9.16", Ui.Find<Label>(about, l => l.Text.StartsWith("Версия")).Text);
            Assert.NotNull(Ui.Find<LinkLabel>(about, l => l.Text == "Исходники и выпуски на GitHub"));
            Assert.NotNull(Ui.Find<LinkLabel>(about, l => l.Text == "zenvera.com"));
        }

        [Fact] // Job 23: «Как пользоваться» hands the guide's address to the desktop, which this machine lacks.
        public void GuideIsHandedToTheDesktop()
        {
            MainForm form = Ui.Show(true);
            Assert.Throws<Win32Exception>(() => Ui.Call(form, "OpenGuide"));
        }

        /// <summary>
        /// The ADIF import covers upper- and lower-case tags, TIME_OFF with seconds, a band derived
        /// from the frequency and a submode used as the mode. The LogHX rows use tab-separated
        /// columns.
        /// </summary>
        [Fact] // Job 26: logbook history from an ADIF export, JTDX's log, LogHX rows, and a .lhx2 file through the embedded reader.
        public void LogbooksAreReadFromAdifAndLogHx()
        {
            string home = Ui.NewHome(), adi = Path.Combine(home, "export.adi");
            File.WriteAllText(adi, "ADIF export <EOH>\n<CALL:5>W2ABC<BAND:3>20m<MODE:3>FT8<STATION_CALLSIGN:5>K1ABC<QSO_DATE:8>20260115<TIME_ON:4>1200<TIME_OFF:6>120130<EOR>\n"
                + "<call:6>ja1xyz<freq:6>14.074<mode:4>MFSK<submode:3>FT4<qso_date:8>20260115<time_on:6>120500<eor>\n");
            LogbookHistory history = LogbookHistory.Read(adi);
            Assert.False(history.IsLogHx);
            // The second contact has no band tag but a 14.074 MHz frequency, so it counts on 20m.
            // Its MFSK mode with submode FT4 lets the mode filter find it.
            Assert.Equal(new[] { "W2ABC", "JA1XYZ" }, history.WorkedCalls("20m", "K1ABC"));
            Assert.Equal(new[] { "JA1XYZ" }, history.WorkedCalls("20m", "K1ABC", "FT4"));
            // The end time comes from QSO_DATE with the six-digit TIME_OFF.
            Assert.Equal(new DateTime(2026, 1, 15, 12, 1, 30, DateTimeKind.Utc), history.Records[0].EndedUtc);
            Assert.Equal(new[] { "W2ABC", "JA1XYZ" }, JtdxAdif.WorkedCalls(adi, "20m", "K1ABC"));

            // Columns are call, band, mode, station, date, start time and end time. Values are
            // normalised. The row with an invalid call is skipped.
            LogbookQso row = LogbookHistory.ReadLogHxRows("dl1abc\t20M\tft8\tk1abc\t20260115\t120000\t\t120100\nbad/\t20m\tFT8\t\t\t\t\t\n").Single();
            Assert.Equal(new[] { "DL1ABC", "20m", "FT8", "K1ABC" }, new[] { row.Call, row.Band, row.Mode, row.Station });
            Assert.Equal(new DateTime(2026, 1, 15, 12, 1, 0), row.EndedUtc);

            string lhx = Path.Combine(home, "K1ABC.lhx2");
            // A .lhx2 file is opened as a database, so plain text fails with a LogHX-specific
            // message.
            File.WriteAllText(lhx, "not a database");
            var failure = Assert.Throws<InvalidDataException>(() => LogbookHistory.Read(lhx));
            Assert.StartsWith("Не удалось прочитать журнал LogHX:", failure.Message);
        }

        [Fact] // Job 27: preparing jtdx.exe in process, and through the embedded JTDX-AutoCQ-Patch.exe, stops on a build that is not JTDX 2.2.160-32A-rc10.
        public void PreparationRefusesAnotherBuild()
        {
            string home = Ui.NewHome(), jtdx = Path.Combine(home, "jtdx.exe"), tool = Path.Combine(home, "JTDX-AutoCQ-Patch.exe");
            File.WriteAllText(jtdx, "another build");
            // The in-process preparation checks the build before changing anything.
            Assert.Equal("Нужна сборка JTDX 2.2.160-32A-rc10.", Assert.Throws<InvalidDataException>(() => NativeInstaller.Prepare(jtdx)).Message);
            File.WriteAllBytes(tool, JtdxPatcher.Resource("JTDX-AutoCQ-Patch.exe"));
            // The embedded patch tool is extracted and run under mono with the path quoted by the
            // same rules the installer uses. LANG is set to C.UTF-8 so its Russian error text
            // reads back intact on stderr.
            var start = new ProcessStartInfo("mono", Path.GetFileName(tool) + " --jtdx " + UpdateClient.Quote(jtdx)) { WorkingDirectory = home, UseShellExecute = false, RedirectStandardError = true, StandardErrorEncoding = Encoding.UTF8 };
            start.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (Process patch = Process.Start(start))
            {
                string error = patch.StandardError.ReadToEnd();
                patch.WaitForExit();
                Assert.Equal(1, patch.ExitCode);
                Assert.Equal("Нужна сборка JTDX 2.2.160-32A-rc10.", error.Trim());
            }
            // A refused build is left byte-for-byte unchanged.
            Assert.Equal("another build", File.ReadAllText(jtdx));
            // HashFile is compared to BitConverter's uppercase hex of SHA-256, so it must produce
            // uppercase hex without separators.
            Assert.Equal(JtdxPatcher.HashFile(jtdx), BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("another build"))).Replace("-", ""));
            // Asking for a resource that is not embedded is invalid data.
            Assert.Throws<InvalidDataException>(() => JtdxPatcher.Resource("jtdx.exe"));
        }
    }
}

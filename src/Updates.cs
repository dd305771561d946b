/*
 * Provides the program's self-update path and the dialog that drives it. UpdateClient.Check reads
 * the latest release description and accepts only a zip asset that carries a sha256 digest.
 * Download then fetches that archive through an IUpdateTransport, compares its hash and extracts
 * it into a versioned folder. LaunchInstaller writes a script that waits for this process to exit,
 * copies the files over the program folder and restarts it. UpdateDialog runs Check and Download
 * on a BackgroundWorker, turns UpdateDownloadProgress reports into text and a bar once a second,
 * and enables Install only after a download succeeded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace JtdxAutoCq {
    /// <summary>
    /// Shared branding strings; Name doubles as the HTTP user agent, and DisplayName appears in the
    /// update dialog's title and heading.
    /// </summary>
    public static class AppBrand {
        public const string Name = "AutoCQ";
        public const string Author = "ZENVERA";
        public const string DisplayName = "AutoCQ · ZENVERA";
        public const string Website = "https://zenvera.example/";
        public const string WebsiteLabel = "zenvera.example";
        public const string ProjectPage = "https://zenvera.example/ru/read/5/";
        public const string Copyright = "AutoCQ © 2026 ZENVERA";
    }

    /// <summary>
    /// One operating run; the live instance is changed by the operating thread, so UI code should
    /// read it through Snapshot.
    /// </summary>
    public sealed class OperatingSession {
        public DateTime StartedUtc;
        public DateTime? StoppedUtc;
        public string OwnCall;
        public string Band;
        public string Mode;
        public string StopReason;
        public List<SessionContact> Contacts = new List<SessionContact>();
        public bool Monitoring;

        /// <summary>Return a frozen UI-thread copy. The operating thread can keep mutating
        /// the live session without exposing a half-updated list in modal dialogs.</summary>
        internal OperatingSession Snapshot() {
            // MemberwiseClone copies the scalar fields and the nullable stop time, but it would
            // share the Contacts list, hence the rebuild below.
            OperatingSession snapshot = (OperatingSession)MemberwiseClone();
            // Each contact becomes a new object with its four time and call fields copied, so
            // later edits to a live contact do not show in the copy.
            snapshot.Contacts = Contacts.Select(row => new SessionContact {
                Call = row.Call, LoggedUtc = row.LoggedUtc, ConfirmedUtc = row.ConfirmedUtc, MissingUtc = row.MissingUtc
            }).ToList();
            return snapshot;
        }

        /// <summary>Identify logbook records belonging to this run without adding a QSO identifier.
        /// Pairs are processed closest-first, so neither a contact nor a record can be claimed twice.
        /// A QSO logged up to 59 seconds before Start still counts when call, band and mode match
        /// and its time lies within 90 seconds of the contact.</summary>
        internal HashSet<SessionContact> FindIn(LogbookHistory history) {
            // claimed collects the matched contacts that are returned; records only guards against
            // one logbook entry being used for two contacts.
            HashSet<SessionContact> claimed = new HashSet<SessionContact>();
            HashSet<LogbookQso> records = new HashSet<LogbookQso>();
            // Only records of this session's own call, band and mode are considered, grouped by
            // the worked station's call so each contact looks up candidates directly.
            var byCall = history.Records.Where(qso => qso.BelongsTo(OwnCall) && qso.Band == Band && qso.Mode == Mode).ToLookup(qso => qso.Call);
            // Candidates: a contact without a time is skipped, the record's end time is preferred
            // over its start, and the record must be no earlier than 59 seconds before the session
            // start and within 90 seconds of the contact. When history.IsLogHx is set, pairs in
            // the same UTC minute sort before pairs in different minutes; distance decides after
            // that. Example: a contact at 12:00:30 with records at 12:00:50 and 11:59:55 pairs
            // first with 12:00:50 (20 s) when IsLogHx is false.
            var pairs = Contacts
                .Where(contact => contact.TimeUtc.HasValue)
                .SelectMany(contact => byCall[contact.Call], (contact, record) => new { contact, record })
                .Select(a => new { a.contact, a.record, time = a.record.EndedUtc ?? a.record.StartedUtc })
                .Where(a => a.time.HasValue && a.time.Value >= StartedUtc.AddSeconds(-59d))
                .Select(a => new { a.contact, a.record, time = a.time.Value, distance = Math.Abs((a.time.Value - a.contact.TimeUtc.Value).TotalSeconds) })
                .Where(a => a.distance <= 90d)
                .Select(a => new { a.contact, a.record, a.time, a.distance, differentMinute = history.IsLogHx && !(a.time.Ticks / TimeSpan.TicksPerMinute == a.contact.TimeUtc.Value.Ticks / TimeSpan.TicksPerMinute) })
                .OrderBy(a => a.differentMinute)
                .ThenBy(a => a.distance);
            // Greedy claiming in sorted order: an already claimed contact skips the pair without
            // touching records, and records.Add returning false skips a record that an earlier,
            // closer pair already took.
            foreach (var pair in pairs) {
                if (!claimed.Contains(pair.contact) && records.Add(pair.record)) claimed.Add(pair.contact);
            }
            return claimed;
        }
    }

    /// <summary>
    /// Read returns a whole response body limited to maximumBytes; Download writes to a file and
    /// reports progress. Both are expected to throw rather than return partial data past the limit.
    /// </summary>
    public interface IUpdateTransport { byte[] Read(string url, int maximumBytes); void Download(string url, string file, int maximumBytes, Action<UpdateDownloadProgress> progress); }

    internal enum MonitorEligibility {
        Outside,
        Worked,
        Ready
    }

    /// <summary>
    /// The member order matters: the dialog treats every stage at or after Verifying as a full bar,
    /// so new stages must be inserted where that comparison stays right.
    /// </summary>
    public enum UpdateDownloadStage {
        Preparing,
        Connecting,
        /// <summary>Receiving the update archive; byte totals and speed are meaningful.</summary>
        Downloading,
        Verifying,
        Extracting,
        Ready
    }

    /// <summary>
    /// Immutable progress report; the derived Percent, speed and time left are computed from the
    /// three measured values on every read.
    /// </summary>
    public sealed class UpdateDownloadProgress {
        public readonly UpdateDownloadStage Stage;
        public readonly long ReceivedBytes;
        public readonly long? TotalBytes;
        public readonly TimeSpan Elapsed;

        public UpdateDownloadProgress(UpdateDownloadStage stage, long receivedBytes = 0, long? totalBytes = null, TimeSpan elapsed = default(TimeSpan)) {
            // A null total skips the negative check, because the lifted comparison with null is
            // false.
            if (receivedBytes < 0 || totalBytes < 0 || elapsed < TimeSpan.Zero) throw new ArgumentOutOfRangeException();
            Stage = stage; ReceivedBytes = receivedBytes; TotalBytes = totalBytes; Elapsed = elapsed;
        }

        /// <summary>Exact percentage when a positive content length is known.</summary>
        public int? Percent { get { return TotalBytes.HasValue && TotalBytes.Value > 0 ? (int)Math.Min(100, 100.0 * ReceivedBytes / TotalBytes.Value) : (int?)null; } }

        /// <summary>Average over the caller-observed elapsed time.</summary>
        public double BytesPerSecond { get { return Elapsed.TotalSeconds <= 0 ? 0 : ReceivedBytes / Elapsed.TotalSeconds; } }

        /// <summary>Null unless a known content length and non-zero average speed make the estimate meaningful.</summary>
        public TimeSpan? Remaining { get { return !TotalBytes.HasValue || BytesPerSecond <= 0 ? (TimeSpan?)null : TimeSpan.FromSeconds(Math.Ceiling(Math.Max(0, TotalBytes.Value - ReceivedBytes) / BytesPerSecond)); } }

        /// <summary>
        /// Keeps the byte counts and elapsed time of the last transfer report, so the verify,
        /// extract and ready stages still show how much was downloaded.
        /// </summary>
        public UpdateDownloadProgress AtStage(UpdateDownloadStage stage) {
            return new UpdateDownloadProgress(stage, ReceivedBytes, TotalBytes, Elapsed);
        }
    }

    /// <summary>
    /// A checked release: Address, Sha256 (upper-case hex, without the prefix) and Size come from
    /// the accepted zip asset.
    /// </summary>
    public sealed class AvailableUpdate {
        public Version Version;
        public string Notes;
        internal string Address, Sha256;
        internal int Size;
    }

    /// <summary>
    /// Result of a successful Download, the input LaunchInstaller needs.
    /// </summary>
    public sealed class PreparedUpdate {
        public Version Version;
        /// <summary>The extracted release, ready to be copied over the program's folder.</summary>
        public string Folder;
    }

    /// <summary>Reads the latest GitHub release, downloads and checks its archive, and starts the installer.</summary>
    public sealed class UpdateClient {
        /// <summary>
        /// Limits: 1 MiB for the release description, 64 MiB for the archive.
        /// </summary>
        const int MaximumAnswer = 1 << 20, MaximumArchive = 64 << 20;
        readonly IUpdateTransport transport;
        public readonly Version CurrentVersion;

        /// <summary>A null transport means the program's own HttpWebRequest transport.</summary>
        public UpdateClient(string currentVersion, IUpdateTransport transport) {
            // Version.Parse throws on a malformed version string, so construction fails early
            // rather than at the first comparison.
            CurrentVersion = Version.Parse(currentVersion);
            this.transport = transport ?? new WebTransport();
        }

        /// <summary>AUTOCQ_UPDATES_URL, when set, replaces the GitHub API address.</summary>
        static string Api { get { return (Environment.GetEnvironmentVariable("AUTOCQ_UPDATES_URL") ?? "https://api.github.com").TrimEnd('/'); } }

#pragma warning disable 0649 // set by DataContractJsonSerializer
        /// <summary>
        /// Maps only the JSON fields used here; the serializer ignores the others.
        /// </summary>
        [DataContract] sealed class Release { [DataMember(Name = "tag_name")] public string Tag; [DataMember(Name = "body")] public string Body; [DataMember(Name = "assets")] public Asset[] Assets; }
        [DataContract] sealed class Asset { [DataMember(Name = "name")] public string Name; [DataMember(Name = "size")] public long Size; [DataMember(Name = "browser_download_url")] public string Address; [DataMember(Name = "digest")] public string Digest; }
#pragma warning restore 0649

        /// <summary>The release's zip asset must carry its sha256 digest; anything else is refused.</summary>
        public AvailableUpdate Check() {
            Release release;
            // The release description is capped at MaximumAnswer by the transport before it is
            // parsed.
            using (var answer = new MemoryStream(transport.Read(Api + "/repos/zenvera/jtdx-autocq/releases/latest", MaximumAnswer)))
                release = (Release)new DataContractJsonSerializer(typeof(Release)).ReadObject(answer);
            Version version;
            // The first asset whose name ends in .zip, in any letter case, is taken; other assets
            // are ignored.
            Asset archive = (release.Assets ?? new Asset[0]).FirstOrDefault(asset => asset.Name != null && asset.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            // Every listed condition is required: a parseable tag (a leading v or V is dropped), a
            // size from 1 byte to MaximumArchive, and a digest of exactly "sha256:" followed by 64
            // hex digits.
            if (!Version.TryParse((release.Tag ?? "").TrimStart('v', 'V'), out version) || archive == null || archive.Size <= 0 || archive.Size > MaximumArchive
                || archive.Digest == null || !Regex.IsMatch(archive.Digest, "^sha256:[0-9a-fA-F]{64}$"))
                throw new InvalidDataException("Выпуск на GitHub не содержит архива обновления с контрольной суммой.");
            // A missing build number (-1, as for tag "v1.2") becomes 0, so the version compares
            // and prints as 1.2.0. Substring(7) removes the "sha256:" prefix. The size cast to int
            // cannot overflow because it was checked against MaximumArchive.
            return new AvailableUpdate { Version = new Version(version.Major, version.Minor, Math.Max(0, version.Build)), Notes = release.Body ?? "", Address = archive.Address, Size = (int)archive.Size, Sha256 = archive.Digest.Substring(7).ToUpperInvariant() };
        }

        /// <summary>
        /// Runs on a worker thread; progress is called from that thread, and every failure is
        /// thrown to the caller.
        /// </summary>
        public PreparedUpdate Download(AvailableUpdate release, string directory, Action<UpdateDownloadProgress> progress) {
            // last is replaced by every transport report, so later stages reuse the final byte
            // count and elapsed time.
            var last = new UpdateDownloadProgress(UpdateDownloadStage.Preparing);
            progress(last);
            Directory.CreateDirectory(directory);
            // Archive and folder names both use the three-part version, so downloading the same
            // version again reuses the same paths.
            string archive = Path.Combine(directory, "AutoCQ-" + release.Version.ToString(3) + ".zip"), folder = Path.Combine(directory, "AutoCQ-" + release.Version.ToString(3));
            // The declared asset size is passed as the byte limit, so a body longer than the
            // release claims stops the download.
            transport.Download(release.Address, archive, release.Size, delegate(UpdateDownloadProgress value) { last = value; progress(value); });
            progress(last.AtStage(UpdateDownloadStage.Verifying));
            // The hash is compared as an exact string with the upper-case digest. On a mismatch
            // the archive is deleted first, so a later retry downloads it again instead of
            // extracting a bad file.
            if (JtdxPatcher.HashFile(archive) != release.Sha256) { File.Delete(archive); throw new InvalidDataException("Контрольная сумма архива не совпала. Файл удалён, повторите загрузку."); }
            progress(last.AtStage(UpdateDownloadStage.Extracting));
            // An earlier extraction of the same version is removed, because ExtractToDirectory
            // fails when a target file already exists.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(archive, folder);
            progress(last.AtStage(UpdateDownloadStage.Ready));
            return new PreparedUpdate { Version = release.Version, Folder = folder };
        }

        /// <summary>Quotes one argument by the Windows rules: backslashes before a quote and at the end are doubled, quotes escaped.</summary>
        public static string Quote(string argument) {
            // slashes counts backslashes not yet written; how many are written depends on the
            // character that follows them.
            var result = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in argument) {
                if (c == '\\') { slashes++; continue; }
                // Before a quote, the run is doubled and one more backslash escapes the quote:
                // a\"b becomes a\\\"b. Before any other character, the run is copied unchanged.
                result.Append('\\', c == '"' ? slashes * 2 + 1 : slashes).Append(c);
                slashes = 0;
            }
            // A trailing run is doubled so it does not escape the closing quote: C:\dir\ becomes
            // "C:\dir\\".
            return result.Append('\\', slashes * 2).Append('"').ToString();
        }

        /// <summary>
        /// Starts, elevated, a script that waits for this process to end, copies the prepared files
        /// over the program's folder and starts the program again. A refused elevation is a
        /// Win32Exception.
        /// </summary>
        public static Process LaunchInstaller(PreparedUpdate prepared, string exePath, string jtdxPath, bool demo) {
            // The script sits next to the extracted folder; pid is formatted with the invariant
            // culture so the tasklist filter matches the number exactly.
            string script = prepared.Folder + "-install.cmd", pid = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
            // The file is written as UTF-8 without a byte order mark, and chcp 65001 switches the
            // console code page, so non-ASCII paths stay readable to cmd.
            File.WriteAllLines(script, new[] {
                "@echo off", "chcp 65001 >nul",
                ":wait", "tasklist /FI \"PID eq " + pid + "\" | find \" " + pid + " \" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                "xcopy \"" + prepared.Folder + "\" \"" + Path.GetDirectoryName(exePath) + "\" /E /Y /I /Q >nul",
                "start \"\" " + Quote(exePath) + " --jtdx " + Quote(jtdxPath) + (demo ? " --demo" : "")
            }, new UTF8Encoding(false));
            // UseShellExecute is required for the runas verb that asks for elevation; the caller
            // gets the Process and must dispose it.
            return Process.Start(new ProcessStartInfo("cmd.exe", "/c " + Quote(script)) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
        }

        /// <summary>HttpWebRequest, so network failures arrive as WebException.</summary>
        sealed class WebTransport : IUpdateTransport {
            /// <summary>
            /// Every request uses the same user agent, an accept header for both API JSON and
            /// binary assets, and a 30-second timeout.
            /// </summary>
            static HttpWebResponse Open(string url) {
                var request = (HttpWebRequest)WebRequest.Create(url);
                // GitHub's API refuses requests without a user agent.
                request.UserAgent = AppBrand.Name; request.Accept = "application/vnd.github+json, application/octet-stream"; request.Timeout = 30000;
                return (HttpWebResponse)request.GetResponse();
            }
            static void Copy(Stream input, Stream output, int maximumBytes, long? total, Action<long> received) {
                // A declared length over the limit fails before any byte is read; an unknown
                // length passes this check because the lifted comparison with null is false.
                if (total > maximumBytes) throw new InvalidDataException("Сервер обновлений прислал слишком большой ответ.");
                var buffer = new byte[81920]; long count = 0; int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                    count += read;
                    // The running count is checked before writing each buffer, so output never
                    // exceeds the limit even when the server sent no length.
                    if (count > maximumBytes) throw new InvalidDataException("Сервер обновлений прислал слишком большой ответ.");
                    output.Write(buffer, 0, read); received(count);
                }
            }
            public byte[] Read(string url, int maximumBytes) {
                using (var response = Open(url)) using (var input = response.GetResponseStream()) using (var output = new MemoryStream()) {
                    // No total and an empty callback: answers are only size-checked, not reported.
                    Copy(input, output, maximumBytes, null, delegate { });
                    return output.ToArray();
                }
            }
            public void Download(string url, string file, int maximumBytes, Action<UpdateDownloadProgress> progress) {
                // Elapsed time starts before the connection opens, so waiting for headers counts
                // toward the reported speed.
                var clock = Stopwatch.StartNew();
                progress(new UpdateDownloadProgress(UpdateDownloadStage.Connecting));
                using (var response = Open(url)) using (var input = response.GetResponseStream()) using (var output = File.Create(file)) {
                    // A ContentLength of -1 means the server gave no length; it becomes null, so
                    // Percent and Remaining stay unknown.
                    long? total = response.ContentLength >= 0 ? response.ContentLength : (long?)null;
                    // A zero-byte Downloading report marks that headers have arrived even if the
                    // first data block is slow.
                    progress(new UpdateDownloadProgress(UpdateDownloadStage.Downloading, 0, total, clock.Elapsed));
                    Copy(input, output, maximumBytes, total, delegate(long count) { progress(new UpdateDownloadProgress(UpdateDownloadStage.Downloading, count, total, clock.Elapsed)); });
                }
            }
        }
    }

    /// <summary>The download bar of UpdateDialog: Value from 0 to 100, Continuous style.</summary>
    public sealed class DownloadProgressBar : ProgressBar {
    }

    public sealed class UpdateDialog : Form {
        /// <summary>
        /// Dependencies come from the caller; installing is called after the installer starts and
        /// the dialog closes.
        /// </summary>
        readonly UpdateClient client; readonly AppPreferences preferences; readonly AppPreferencesStore store; readonly string stateDirectory, jtdxPath; readonly bool demo; readonly Action installing;
        readonly Label notice = new Label(), installed = new Label(); readonly Button check = new Button(), download = new Button(), install = new Button(); readonly TextBox notes = new TextBox(); readonly DownloadProgressBar progress = new DownloadProgressBar(); readonly Label transferDetails = new Label(); readonly System.Windows.Forms.Timer progressTimer = new System.Windows.Forms.Timer(); readonly Stopwatch downloadClock = new Stopwatch();
        /// <summary>
        /// The last report and the dialog clock time when it arrived, which let the once-a-second
        /// timer move the visible time while no report comes in.
        /// </summary>
        UpdateDownloadProgress lastDownloadProgress; TimeSpan lastProgressAt;
        /// <summary>
        /// release is the last checked update; prepared is set only by a successful download and is
        /// cleared by a new check or download.
        /// </summary>
        readonly CheckBox automatic = new CheckBox(); AvailableUpdate release; PreparedUpdate prepared;
        public UpdateDialog(UpdateClient client, AppPreferences preferences, AppPreferencesStore store, string stateDirectory, string jtdxPath, bool demo, Action installing, AvailableUpdate cached = null) {
            this.client = client; this.preferences = preferences; this.store = store; this.stateDirectory = stateDirectory; this.jtdxPath = jtdxPath; this.demo = demo; this.installing = installing;
            Text = "Обновления — " + AppBrand.DisplayName; Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(690, 600);
            BrandUi.ApplyIcon(this);
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(238, 243, 248);
            Label heading = new Label { Text = "Обновления " + AppBrand.DisplayName, Font = new Font("Segoe UI Semibold", 18) }; heading.SetBounds(22, 17, 640, 38); Controls.Add(heading);
            installed.Text = "Установлена версия " + client.CurrentVersion.ToString(3); installed.SetBounds(24, 68, 630, 26); Controls.Add(installed);
            notice.Text = "Нажмите «Проверить обновления»."; notice.SetBounds(24, 101, 636, 52); Controls.Add(notice);
            check.Text = "Проверить обновления"; check.SetBounds(24, 161, 206, 36); Controls.Add(check); check.Click += delegate { CheckNow(); };
            download.Text = "Скачать"; download.SetBounds(245, 161, 169, 36); download.Enabled = false; Controls.Add(download); download.Click += delegate { DownloadNow(); };
            install.Text = "Обновить и перезапустить"; install.SetBounds(429, 161, 237, 36); install.Enabled = false; install.BackColor = Color.FromArgb(0, 100, 91); install.ForeColor = Color.White; install.FlatStyle = FlatStyle.Flat; Controls.Add(install); install.Click += delegate { InstallNow(); };
            // The flat install button keeps a custom color, so it is swapped by hand to look
            // disabled; the starting color matches its disabled state.
            install.EnabledChanged += delegate { install.BackColor = install.Enabled ? Color.FromArgb(0, 100, 91) : Color.FromArgb(226, 235, 235); }; install.BackColor = Color.FromArgb(226, 235, 235);
            progress.SetBounds(24, 209, 642, 18); Controls.Add(progress);
            transferDetails.Text = "Во время скачивания здесь появятся объём, скорость и оставшееся время."; transferDetails.SetBounds(24, 238, 642, 43); transferDetails.Font = new Font("Segoe UI", 9F); transferDetails.ForeColor = Color.FromArgb(79, 96, 112); Controls.Add(transferDetails);
            notes.Multiline = true; notes.ReadOnly = true; notes.ScrollBars = ScrollBars.Vertical; notes.BackColor = Color.White; notes.SetBounds(24, 292, 642, 190); Controls.Add(notes);
            // The choice is saved on every change; a failed save is shown in the notice line
            // instead of being thrown.
            automatic.Text = "Проверять обновления при запуске и раз в сутки"; automatic.Checked = preferences.AutomaticUpdates; automatic.SetBounds(24, 495, 642, 26); Controls.Add(automatic); automatic.CheckedChanged += delegate { preferences.AutomaticUpdates = automatic.Checked; TrySave(); };
            Label note = new Label { Text = "Скачивать можно во время работы. Перед установкой завершите связь\r\nи закройте JTDX. Настройки и очередь сохранятся; JTDX запускайте через LogHX." }; note.SetBounds(24, 534, 642, 46); Controls.Add(note);
            // The timer runs only during a download and is disposed with the form.
            progressTimer.Interval = 1000; progressTimer.Tick += delegate { RefreshDownloadProgress(); }; Disposed += delegate { progressTimer.Dispose(); };
            // A release found earlier, for example by an automatic check, is shown without asking
            // the server again.
            if (cached != null) ShowRelease(cached);
        }
        void TrySave() { try { store.Save(preferences); } catch (IOException) { notice.Text = "Не удалось сохранить настройку проверки обновлений."; } catch (UnauthorizedAccessException) { notice.Text = "Не удалось сохранить настройку проверки обновлений."; } }
        /// <summary>
        /// Runs action on a BackgroundWorker and calls complete on the UI thread. The report
        /// delegate may only be used when reportProgress is true, because ReportProgress throws
        /// when WorkerReportsProgress is false. All three buttons stay disabled until the worker
        /// finishes.
        /// </summary>
        void Run(Func<Action<UpdateDownloadProgress>, object> action, Action<object> complete, bool reportProgress) {
            check.Enabled = download.Enabled = install.Enabled = false; progress.Value = 0; progress.Style = ProgressBarStyle.Continuous; transferDetails.Text = ""; lastDownloadProgress = null;
            if (reportProgress) { downloadClock.Restart(); progressTimer.Start(); }
            var worker = new BackgroundWorker { WorkerReportsProgress = reportProgress };
            // The percent sent with each report is only a placeholder; the handler reads the whole
            // report from UserState.
            worker.DoWork += delegate(object sender, DoWorkEventArgs e) { e.Result = action(delegate(UpdateDownloadProgress value) { worker.ReportProgress(value.Percent ?? 0, value); }); };
            worker.ProgressChanged += delegate(object sender, ProgressChangedEventArgs e) { if (!IsDisposed) ShowDownloadProgress((UpdateDownloadProgress)e.UserState); };
            worker.RunWorkerCompleted += delegate(object sender, RunWorkerCompletedEventArgs e) {
                // The dialog may already be closed when the work ends; then no control is touched.
                if (IsDisposed) { worker.Dispose(); return; }
                progressTimer.Stop(); downloadClock.Stop();
                progress.Style = ProgressBarStyle.Continuous; check.Enabled = true;
                // Network errors get a fixed message and other errors show their own message.
                // Download is enabled again only when a newer release is already known; install
                // stays disabled.
                if (e.Error != null) { notice.Text = e.Error is WebException ? "Не удалось связаться с GitHub. Проверьте интернет и повторите проверку." : e.Error.Message; download.Enabled = release != null && release.Version > client.CurrentVersion; }
                else complete(e.Result);
                worker.Dispose();
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// The check time is saved only after a successful check.
        /// </summary>
        void CheckNow() { notice.Text = "Проверяю последний выпуск на GitHub…"; Run(delegate(Action<UpdateDownloadProgress> report) { return client.Check(); }, delegate(object value) { preferences.LastUpdateCheckUtc = DateTime.UtcNow; TrySave(); ShowRelease((AvailableUpdate)value); }, false); }
        internal void ShowRelease(AvailableUpdate value) {
            // Any prepared download is dropped, so install cannot apply files from an earlier
            // release.
            release = value; prepared = null; notes.Text = ReadableNotes(value.Notes);
            bool available = value.Version > client.CurrentVersion;
            notice.Text = available ? "Доступна версия " + value.Version.ToString(3) + ". Скачайте её, затем нажмите «Обновить и перезапустить»." : "У вас установлена последняя версия AutoCQ.";
            transferDetails.Text = "Во время скачивания здесь появятся объём, скорость и оставшееся время.";
            download.Enabled = available; install.Enabled = false;
        }
        internal static string ReadableNotes(string markdown) {
            // Only the text before a line starting with "## English" is kept; the search ignores
            // letter case.
            string source = (markdown ?? "").Replace("\r\n", "\n"); int english = source.IndexOf("\n## English", StringComparison.OrdinalIgnoreCase); if (english >= 0) source = source.Substring(0, english);
            // Heading marks are stripped, [text](link) becomes text, and backticks and bold
            // markers are removed; for example "## Fixes\n[log](x)" becomes "Fixes" and "log" on
            // two lines.
            source = Regex.Replace(source, @"(?m)^#{1,6}\s*", ""); source = Regex.Replace(source, @"\[([^\]]+)\]\([^)]+\)", "$1"); return source.Replace("`", "").Replace("**", "").Trim().Replace("\n", Environment.NewLine);
        }
        /// <summary>
        /// Uses the release chosen by the last check or by the constructor; the button is enabled
        /// only after one is set.
        /// </summary>
        void DownloadNow() { prepared = null; notice.Text = "Подготавливаю загрузку…"; Run(delegate(Action<UpdateDownloadProgress> report) { return client.Download(release, stateDirectory, report); }, delegate(object value) {
            prepared = (PreparedUpdate)value; progress.Value = 100; notice.Text = "Готово к установке: версия " + prepared.Version + ". Контрольная сумма проверена. Закройте JTDX и нажмите «Обновить и перезапустить».";
            download.Enabled = true; install.Enabled = true;
        }, true); }
        /// <summary>
        /// Runs on the UI thread from ProgressChanged; the arrival time is recorded so the timer
        /// can show the time waited since.
        /// </summary>
        internal void ShowDownloadProgress(UpdateDownloadProgress value) {
            lastDownloadProgress = value; lastProgressAt = downloadClock.Elapsed; RefreshDownloadProgress();
        }
        /// <summary>
        /// Binary units with ru-RU formatting, so the decimal mark is a comma: 1536 bytes gives
        /// "1,5 КБ".
        /// </summary>
        static string SizeText(long bytes) { var culture = CultureInfo.GetCultureInfo("ru-RU"); if (bytes < 1024) return bytes.ToString(culture) + " Б"; if (bytes < 1024L * 1024) { double kilobytes = bytes / 1024.0; return kilobytes.ToString("0.#", culture) + " КБ"; } return (bytes / 1048576.0).ToString("0.##", culture) + " МБ"; }
        /// <summary>
        /// Hours appear only from one hour up: 3725 s gives "1:02:05" and 125 s gives "02:05".
        /// </summary>
        static string DurationText(TimeSpan time) { return time.TotalHours >= 1 ? string.Format("{0}:{1:00}:{2:00}", (int)time.TotalHours, time.Minutes, time.Seconds) : string.Format("{0:00}:{1:00}", (int)time.TotalMinutes, time.Seconds); }
        void RefreshDownloadProgress() {
            if (lastDownloadProgress == null) return;
            UpdateDownloadProgress reported = lastDownloadProgress;
            // Time since the last report; it is zero once the clock is stopped, so a finished
            // download no longer grows.
            TimeSpan waiting = downloadClock.IsRunning ? downloadClock.Elapsed - lastProgressAt : TimeSpan.Zero;
            // GitHub may accept the request and spend an arbitrary amount of
            // time producing response headers before the first byte. Advance
            // the visible clock while preserving the last verified byte count
            // and refuse to invent speed/ETA until real bytes are measured.
            if (reported.Stage == UpdateDownloadStage.Downloading) reported = new UpdateDownloadProgress(reported.Stage, reported.ReceivedBytes, reported.TotalBytes, reported.Elapsed + waiting);
            progress.Style = ProgressBarStyle.Continuous;
            // Verification and later stages always show a full bar, even when no length was known.
            progress.Value = reported.Stage >= UpdateDownloadStage.Verifying ? 100 : reported.Percent ?? 0;
            // The dialog's own clock is preferred for the total time and the report's time is the
            // fallback; the byte text notes when the server sent no size.
            string amount = SizeText(reported.ReceivedBytes) + (reported.TotalBytes.HasValue ? " из " + SizeText(reported.TotalBytes.Value) : " · размер файла не указан сервером"), total = DurationText(downloadClock.Elapsed > TimeSpan.Zero ? downloadClock.Elapsed : reported.Elapsed);
            if (reported.Stage == UpdateDownloadStage.Preparing || reported.Stage == UpdateDownloadStage.Connecting) {
                notice.Text = reported.Stage == UpdateDownloadStage.Preparing ? "Подготавливаю загрузку…" : "Подключаюсь к серверу загрузки…";
                transferDetails.Text = "Ожидаю ответ сервера · прошло " + total;
            } else if (reported.Stage == UpdateDownloadStage.Downloading) {
                notice.Text = "Загружаю обновление" + (reported.Percent.HasValue ? ": " + reported.Percent.Value + "%" : "…");
                string speed = reported.BytesPerSecond > 0 ? SizeText((long)reported.BytesPerSecond) + "/с" : "рассчитываю скорость", eta = reported.Remaining == null ? "оставшееся время пока неизвестно" : "осталось ≈ " + DurationText(reported.Remaining.Value);
                transferDetails.Text = amount + "\r\n" + speed + " · " + eta + " · прошло " + total;
                // Three seconds without a report adds a note that the server is being waited for.
                if (waiting.TotalSeconds >= 3) notice.Text += " · ожидаю данные от сервера";
            } else {
                notice.Text = reported.Stage == UpdateDownloadStage.Verifying ? "Загрузка завершена. Проверяю архив…" : reported.Stage == UpdateDownloadStage.Extracting ? "Архив проверен. Подготавливаю файлы обновления…" : "Обновление скачано и проверено. Готово к установке.";
                transferDetails.Text = "Скачано " + SizeText(reported.ReceivedBytes) + " · 100%\r\nПрошло " + total;
            }
        }

        void InstallNow() {
            try {
                // Returns quietly when nothing was downloaded, because install stays disabled
                // until then.
                if (prepared == null) return;
                // The using block disposes only the process handle; the elevated script keeps
                // running and waits for this process to exit.
                using (UpdateClient.LaunchInstaller(prepared, Application.ExecutablePath, jtdxPath, demo)) { }
                // The dialog closes before the installing callback runs.
                DialogResult = DialogResult.OK; Close(); installing();
            } catch (Exception error) { notice.Text = error is Win32Exception ? "Разрешение Windows отменено. Обновление не установлено; можно повторить." : error.Message; }
        }
    }
}

/*
 * Collects twenty minutes of diagnostics ending at a click, cleans them, and lets the user send
 * them as JSON or turn them into a GitHub issue draft. BugReportCapture records each log file's
 * length when it is built and reads the files later through Read, which fills a BugReportData.
 * BugReportDialog starts that read on a background worker once it is shown. Sending goes through
 * BugReportClient.Send on another worker, and the dialog's data, number and sending fields decide
 * which controls are enabled. Run hands every background result back to the form and drops it once
 * the form is disposed.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

#endregion

namespace JtdxAutoCq
    {
    /// <summary>
    /// Payload of a report, serialized by DataContractJsonSerializer under the JSON names given in
    /// each DataMember attribute.
    /// </summary>
    [DataContract]
    sealed class BugReportData
        {
        /// <summary>
        /// Cap in bytes on the encoded JSON: 2097152 is 2 MiB. Read trims both logs when Encode
        /// exceeds it.
        /// </summary>
        internal const int MaxBody = 2097152;

        [DataMember(Name = "schema")]
        public int Schema = 1;

        /// <summary>
        /// Each instance gets a fresh GUID in "N" form, 32 hex digits with no hyphens, which Number
        /// turns into the report's receipt.
        /// </summary>
        [DataMember(Name = "requestId")]
        public string RequestId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// FromUtc and ToUtc hold round-trip "O" strings; the dialog parses ToUtc back to show the
        /// window in local time.
        /// </summary>
        [DataMember(Name = "fromUtc")]
        public string FromUtc;

        [DataMember(Name = "toUtc")]
        public string ToUtc;

        [DataMember(Name = "autoCqVersion")]
        public string AutoCqVersion;

        [DataMember(Name = "jtdxVersion")]
        public string JtdxVersion;

        /// <summary>
        /// Both logs start empty, so a report that is encoded or previewed without Read still holds
        /// strings rather than null.
        /// </summary>
        [DataMember(Name = "autoCqLog")]
        public string AutoCqLog = "";

        [DataMember(Name = "jtdxLog")]
        public string JtdxLog = "";

        [DataMember(Name = "state")]
        public System.Collections.Generic.Dictionary<string, string> State;

        /// <summary>
        /// Set whenever a file could not be opened, a file got shorter after the snapshot, or a
        /// size cap dropped entries.
        /// </summary>
        [DataMember(Name = "limited")]
        public bool Limited;

        /// <summary>
        /// With EmitDefaultValue off, a null Title or Description is left out of the JSON entirely,
        /// so a plain diagnostic report carries neither.
        /// </summary>
        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title;

        [DataMember(Name = "description", EmitDefaultValue = false)]
        public string Description;

        internal string Number
            {
            get { return "ACQ-" + RequestId; }
            }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the State dictionary and log strings with
        /// this report. It gets schema 2 and a new RequestId, and therefore a different Number from
        /// the diagnostic-only report.
        /// </summary>
        internal BugReportData ForSupport(string title, string description)
            {
            BugReportData report = (BugReportData)MemberwiseClone();
            report.Schema = 2;
            report.RequestId = Guid.NewGuid().ToString("N");
            report.Title = title;
            report.Description = description;
            return report;
            }

        internal byte[] Encode()
            {
            using (MemoryStream body = new MemoryStream())
                {
                // The simple dictionary format writes State as a JSON object of name/value pairs
                // instead of an array of Key/Value records.
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(BugReportData),
                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                serializer.WriteObject(body, this);
                return body.ToArray();
                }
            }
        }

    /// <summary>
    /// Takes the log lengths at construction and reads the entries that fall in the twenty-minute
    /// window later, so anything written after the click is never included.
    /// </summary>
    sealed class BugReportCapture
        {
        internal BugReportData Data { get; private set; }

        /// <summary>
        /// LogLimit counts characters per ReadLogs call, including one separator per record.
        /// LineLimit counts bytes per raw line; longer lines are dropped whole.
        /// </summary>
        const int LogLimit = 400000;
        const int LineLimit = 4096;
        readonly DateTimeOffset until;
        readonly LogFile module;
        static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
        /// <summary>
        /// Removes a trailing " endpoint=…" or " bytes=…" and everything after it up to the end of
        /// the payload.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex PacketDetails = new System.Text.RegularExpressions.Regex(
            @"\s+(?:endpoint|bytes)=.*$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches drive or UNC paths, common Unix home and system directories, web addresses,
        /// e-mail addresses, IPv4 addresses, credential keywords followed by ':' or '=', and some
        /// access-token prefixes. The first match cuts the rest of the payload.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex PrivateDetails = new System.Text.RegularExpressions.Regex(
            @"(?i)(?:\b[A-Z]:[\\/]|\\\\[^\\\s]+\\|/(?:home|Users|tmp|var|mnt)/|https?://|[\w.+-]+@[\w.-]+\.[a-z]{2,}|\b(?:\d{1,3}\.){3}\d{1,3}\b|\b(?:password|passwd|api[_ -]?key|access[_ -]?token|authorization)\s*[:=]|\b(?:gh[pousr]_|github_pat_|sk-proj-))",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// A radio-log payload passes if it opens with three numbers, the second possibly with '.'
        /// or ',', followed by one of '~', ':' or '+' and whitespace.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex RadioDecode = new System.Text.RegularExpressions.Regex(
            @"^\s*[+-]?\d+\s+[+-]?[\d.,]+\s+\d+\s+[~:+]\s+",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Substrings matched case-insensitively anywhere in a radio-log payload; a line with none
        /// of these and no RadioDecode match is skipped.
        /// </summary>
        static readonly string[] RadioEvents = { "Transmitting ", "Retransmitting ", "Halt Tx ", "EnableTx",
            "DX Call ", "Decoded ", "Decoding finished", "UDP Reply ", "double click on call processed",
            "QSO logged:", "Call to log:", "QSO history ", "AF TX/RX ",
            "partial loss of data" };

        /// <summary>
        /// Path plus the byte length found at snapshot time; a missing file records length 0 and
        /// ReadLogs skips it.
        /// </summary>
        sealed class LogFile
            {
            public readonly string Path;
            public readonly long Length;

            public LogFile(string path)
                {
                Path = path;
                FileInfo info = new FileInfo(path);
                Length = info.Exists ? info.Length : 0;
                }
            }
        readonly System.Collections.Generic.List<LogFile> radio = new System.Collections.Generic.List<LogFile>();

        internal BugReportCapture(DateTimeOffset click, string version, string jtdxVersion,
            System.Collections.Generic.Dictionary<string, string> state, string stateDirectory, string jtdxProfile)
            {
            // The click time in UTC is the end of the window, and twenty minutes earlier is its
            // start.
            until = click.ToUniversalTime();
            Data = new BugReportData
                {
                FromUtc = until.AddMinutes(-20).ToString("O", Invariant),
                ToUtc = until.ToString("O", Invariant),
                AutoCqVersion = version,
                JtdxVersion = jtdxVersion ?? "",
                State = state
                };
            module = Snapshot(System.IO.Path.Combine(stateDirectory, "runtime.log"));
            // The radio program keeps one file per month. For a click at 00:10 UTC on the first of
            // a month, the window start lies in the previous month, so both files are listed, the
            // current one first.
            string current = until.ToString("yyyyMM", Invariant);
            string earlier = until.AddMinutes(-20).ToString("yyyyMM", Invariant);
            radio.Add(Snapshot(System.IO.Path.Combine(jtdxProfile, current + "_ALL.TXT")));
            if (earlier != current) radio.Add(Snapshot(System.IO.Path.Combine(jtdxProfile, earlier + "_ALL.TXT")));
            }

        /// <summary>
        /// Returns null when the length cannot be read and marks the report as limited; ReadLogs
        /// skips null entries.
        /// </summary>
        LogFile Snapshot(string path)
            {
            try { return new LogFile(path); }
            catch (IOException) { Data.Limited = true; }
            catch (UnauthorizedAccessException) { Data.Limited = true; }
            return null;
            }

        /// <summary>
        /// Fills both logs, then checks the encoded size once. Over MaxBody, each log keeps only
        /// about its last 140000 characters and the report is marked limited.
        /// </summary>
        internal BugReportData Read()
            {
            Data.AutoCqLog = ReadLogs(new[] { module }, false);
            Data.JtdxLog = ReadLogs(radio, true);
            if (Data.Encode().Length > BugReportData.MaxBody)
                {
                Data.AutoCqLog = LastLines(Data.AutoCqLog, 140000);
                Data.JtdxLog = LastLines(Data.JtdxLog, 140000);
                Data.Limited = true;
                }
            return Data;
            }

        /// <summary>
        /// Keeps the tail that starts after a line break. For a 200000-character log and a limit of
        /// 140000, the search begins at index 60000, and the text after the first '\n' found there
        /// is returned, so it is shorter than the limit. No break in that span gives "".
        /// </summary>
        static string LastLines(string log, int limit)
            {
            if (log.Length <= limit) return log;
            int first = log.IndexOf('\n', log.Length - limit);
            return first < 0 ? "" : log.Substring(first + 1);
            }

        /// <summary>
        /// Walks each file from its snapshot end toward its start and collects formatted records
        /// newest first. native selects the radio program's timestamp format and its payload
        /// filter; otherwise the first token must be a round-trip timestamp.
        /// </summary>
        string ReadLogs(System.Collections.Generic.IEnumerable<LogFile> files, bool native)
            {
            System.Collections.Generic.List<string> newest = new System.Collections.Generic.List<string>();
            int total = 0;
            DateTimeOffset start = until.AddMinutes(-20);
            // Reading stops only at a line more than a minute older than the window start, so a
            // few slightly out-of-order lines near the boundary are still seen. Lines between stop
            // and start are skipped, not kept.
            DateTimeOffset stop = start.AddMinutes(-1);
            foreach (LogFile file in files)
                {
                if (file == null || file.Length == 0) continue;
                try
                    {
                    using (FileStream reader = new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                        {
                        // A file now shorter than its snapshot was truncated or replaced, so only
                        // the part that still exists is read and the report is marked limited.
                        if (reader.Length < file.Length) Data.Limited = true;
                        foreach (string line in ReadBackwards(reader, Math.Min(reader.Length, file.Length)))
                            {
                            DateTimeOffset time;
                            int message;
                            if (!ReadTime(line, native, out time, out message)) continue;
                            // Lines come newest first, so the first line older than stop ends this
                            // file; the next file in the list is older still.
                            if (time < stop) break;
                            if (time < start || time > until) continue;
                            string payload = line.Substring(message).Trim();
                            // Only radio-log payloads are filtered: a line must look like a decode
                            // or name one of RadioEvents.
                            if (native && !RadioDecode.IsMatch(payload) && !Array.Exists(RadioEvents,
                                    word => payload.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0))
                                continue;
                            payload = PacketDetails.Replace(payload, "");
                            System.Text.RegularExpressions.Match privateDetails = PrivateDetails.Match(payload);
                            // Everything from the first private match onward is cut and replaced
                            // by a marker, so a line keeps only its text before the match.
                            if (privateDetails.Success) payload = payload.Substring(0, privateDetails.Index).TrimEnd() + " [details removed]";
                            string record = time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Invariant) + " " + payload;
                            // Records arrive newest first, so stopping at the budget keeps the
                            // most recent entries. The +1 reserves the newline Join adds between
                            // records.
                            if (total + record.Length + 1 > LogLimit) { Data.Limited = true; return InOrder(newest); }
                            newest.Add(record);
                            total += record.Length + 1;
                            }
                        }
                    }
                catch (IOException) { Data.Limited = true; }
                catch (UnauthorizedAccessException) { Data.Limited = true; }
                }
            // With two radio files, current month then earlier month, the collected list runs
            // newest to oldest across both, and InOrder turns it into one chronological log.
            return InOrder(newest);
            }

        /// <summary>
        /// Reverses in place and joins with '\n', restoring oldest-first order; an empty list gives
        /// "".
        /// </summary>
        static string InOrder(System.Collections.Generic.List<string> lines)
            {
            lines.Reverse();
            return string.Join("\n", lines.ToArray());
            }

        /// <summary>
        /// On success, message is the index where the payload begins, which the caller trims. A
        /// module line needs a space after a non-empty first token that parses as a round-trip
        /// timestamp.
        /// </summary>
        static bool ReadTime(string line, bool native, out DateTimeOffset time, out int message)
            {
            time = default(DateTimeOffset);
            message = line.IndexOf(' ');
            if (!native) return message > 0 && DateTimeOffset.TryParseExact(line.Substring(0, message),
                "O", Invariant, System.Globalization.DateTimeStyles.None, out time);
            // JTDX stamps lines with whole seconds or milliseconds, both in UTC.
            message = line.Length >= 19 && line[15] == '.' ? 19 : 15;
            DateTime parsed;
            // The radio stamp is 15 characters, or 19 when position 15 holds '.'. At least one
            // character must follow it, and it is read as UTC.
            if (line.Length <= message || !DateTime.TryParseExact(line.Substring(0, message),
                message == 19 ? "yyyyMMdd_HHmmss.fff" : "yyyyMMdd_HHmmss", Invariant,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal,
                out parsed)) return false;
            time = new DateTimeOffset(parsed);
            return true;
            }

        /// <summary>
        /// Yields complete lines from the end of the first length bytes back to the start of the
        /// stream, reading 32 KB chunks backwards. Bytes after the last newline are never yielded,
        /// since collecting starts only at a newline, which skips a line still being written.
        /// </summary>
        static IEnumerable<string> ReadBackwards(FileStream reader, long length)
            {
            byte[] chunk = new byte[32768];
            List<byte> line = new List<byte>();
            bool collecting = false, discarding = false;
            while (length > 0)
                {
                int size = (int)Math.Min(chunk.Length, length);
                length -= size;
                // length is decremented first, so it is also the offset where this chunk starts.
                // The inner loop repeats Read until the chunk is full.
                reader.Position = length;
                int read = 0;
                while (read < size)
                    {
                    int count = reader.Read(chunk, read, size - read);
                    // The file ended before the snapshot length; ReadLogs treats this IOException
                    // like any other read failure.
                    if (count == 0) throw new EndOfStreamException();
                    read += count;
                    }
                for (int index = read - 1; index >= 0; index--)
                    {
                    // A newline ends the line gathered so far, which was built backwards. An
                    // over-long line was only being discarded, so it is dropped here and the next
                    // line starts fresh.
                    if (chunk[index] == '\n')
                        {
                        if (collecting && !discarding && line.Count > 0) yield return DecodeLine(line);
                        collecting = true;
                        discarding = false;
                        line.Clear();
                        continue;
                        }
                    // Past LineLimit bytes, the rest of the line is ignored and the whole line is
                    // marked for dropping.
                    if (collecting)
                        {
                        if (line.Count < LineLimit) line.Add(chunk[index]);
                        else discarding = true;
                        }
                    }
                }
            // The first line of the file has no newline before it, so it is yielded here once the
            // stream start is reached.
            if (collecting && !discarding && line.Count > 0) yield return DecodeLine(line);
            }

        /// <summary>
        /// The bytes were gathered back to front. Reversing them restores order before UTF-8
        /// decoding, and trimming removes a CR from CRLF endings and a byte-order mark on the first
        /// line.
        /// </summary>
        static string DecodeLine(List<byte> line)
            {
            line.Reverse();
            return Encoding.UTF8.GetString(line.ToArray()).Trim('\r', '\uFEFF');
            }
        }

    /// <summary>
    /// Sends diagnostics to the report site and builds the GitHub draft.
    /// </summary>
    static class BugReportClient
        {
        /// <summary>
        /// DraftUrl appends title and body to this address as query parameters.
        /// </summary>
        internal const string Issues = "https://github.com/zenvera/jtdx-autocq/issues/new";

        /// <summary>
        /// AUTOCQ_REPORTS_URL, when set, points reports at another server.
        /// </summary>
        internal static string Endpoint
            {
            get { return Environment.GetEnvironmentVariable("AUTOCQ_REPORTS_URL") ?? "https://zenvera.com/api/autocq/reports"; }
            }

        /// <summary>
        /// Failures arrive as WebException, with the response for an HTTP error status. The
        /// receipt is the report's own number.
        /// </summary>
        internal static string Send(BugReportData report, string endpoint)
            {
            // The body is encoded up front so ContentLength can be set before the request stream
            // is opened.
            byte[] body = report.Encode();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            request.UserAgent = "AutoCQ/" + report.AutoCqVersion;
            // Timeout is in milliseconds, 30 seconds for the response.
            request.Timeout = 30000;
            request.ContentLength = body.Length;
            using (Stream output = request.GetRequestStream()) output.Write(body, 0, body.Length);
            // The response is only awaited and disposed; nothing is read from it.
            using (request.GetResponse()) return report.Number;
            }

        /// <summary>
        /// Builds the Markdown issue body: the trimmed description under one heading and the
        /// version and report number under a second.
        /// </summary>
        internal static string IssueBody(string description, string version, string number)
            {
            return "## Что произошло\n\n" + description.Trim() + "\n\n## Диагностика\n\n- AutoCQ " + version + "\n- Номер отчёта: " + number + "\n";
            }

        /// <summary>
        /// Null when the address would be too long for a browser to open.
        /// </summary>
        internal static string DraftUrl(string title, string body)
            {
            // Both parts are percent-encoded with EscapeDataString, so the length test applies to
            // the final address. Over 8000 characters gives null, and OpenDraft falls back to the
            // clipboard.
            string url = Issues + "?title=" + Uri.EscapeDataString(title) + "&body=" + Uri.EscapeDataString(body);
            return url.Length > 8000 ? null : url;
            }
        }

    /// <summary>
    /// Report window. Support sends a schema-2 copy with the title and description; the GitHub
    /// button sends the plain diagnostics, then opens a prefilled issue draft.
    /// </summary>
    public sealed class BugReportDialog : Form
        {
        readonly TextBox subject = new TextBox();
        readonly TextBox description = new TextBox();
        readonly Label status = new Label();
        readonly Label window = new Label();
        readonly Button preview = new Button();
        readonly Button support = new Button();
        readonly Button github = new Button();
        readonly Button copy = new Button();
        /// <summary>
        /// data is null until the snapshot is ready. supportNumber, once set, locks the fields, and
        /// sending blocks new sends and user closing.
        /// </summary>
        readonly bool demo;
        BugReportData data, supportReport;
        string githubNumber, supportNumber;
        bool sending;

        /// <summary>
        /// The snapshot is collected once the dialog is shown, so the window opens at once.
        /// </summary>
        internal BugReportDialog(BugReportCapture capture)
            : this(capture.Data, false)
            {
            // Collection starts on Shown, so the read runs after the window is visible, and Run
            // delivers its result on the UI thread.
            Shown += new BugReportCollector { form = this, capture = capture }.Collect;
            }

        /// <summary>
        /// Builds the fixed layout. frame only needs ToUtc here, for the window label; data stays
        /// null until collection finishes or CreateDemo sets it.
        /// </summary>
        BugReportDialog(BugReportData frame, bool demo)
            {
            this.demo = demo;
            Text = "Сообщить об ошибке — AutoCQ · ZENVERA";
            BrandUi.ApplyIcon(this);
            Font = new Font("Segoe UI", 10F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.FromArgb(0xEE, 0xF3, 0xF8);
            ClientSize = new System.Drawing.Size(680, 523);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;

            AddLabel("Сообщить об ошибке", 22, 14, 636, 42, new Font("Segoe UI Semibold", 18F));
            window.SetBounds(24, 61, 632, 24);
            // The window label is shown in local time, derived by converting ToUtc and subtracting
            // the same twenty minutes used by the capture.
            DateTimeOffset end = DateTimeOffset.Parse(frame.ToUtc, System.Globalization.CultureInfo.InvariantCulture).ToLocalTime();
            window.Text = end.AddMinutes(-20).ToString("HH:mm:ss") + " – " + end.ToString("HH:mm:ss") + " · 20 минут перед нажатием";
            Controls.Add(window);
            AddLabel("Короткий заголовок", 24, 100, 628, 23);
            subject.SetBounds(24, 126, 632, 28);
            subject.MaxLength = 100;
            Controls.Add(subject);
            AddLabel("Что произошло и как должно было сработать?", 24, 170, 628, 25);
            description.Multiline = true;
            description.ScrollBars = ScrollBars.Vertical;
            description.AcceptsReturn = true;
            description.MaxLength = 2000;
            description.SetBounds(24, 199, 632, 96);
            Controls.Add(description);
            Label privacy = AddLabel("Диагностика поступит в закрытый кабинет zenvera.com. При отправке в поддержку туда же попадёт описание. Для публикации черновика с описанием и номером отчёта нужен аккаунт GitHub.", 24, 309, 632, 48, new Font("Segoe UI", 9F));
            privacy.ForeColor = System.Drawing.Color.FromArgb(0x4F, 0x60, 0x70);
            status.SetBounds(24, 365, 632, 42);
            status.Text = "Собираю снимок диагностики…";
            Controls.Add(status);
            preview.Text = "Посмотреть диагностику";
            preview.SetBounds(24, 411, 194, 33);
            preview.Click += delegate { Preview(); };
            Controls.Add(preview);
            copy.Text = "Скопировать текст";
            copy.SetBounds(228, 411, 182, 33);
            copy.Visible = false;
            copy.Click += delegate { CopyReport(); };
            Controls.Add(copy);
            support.Text = "Отправить в поддержку";
            support.SetBounds(24, 461, 307, 38);
            support.FlatStyle = FlatStyle.Flat;
            support.ForeColor = System.Drawing.Color.White;
            support.BackColor = System.Drawing.Color.FromArgb(0x00, 0x64, 0x5B);
            support.Click += delegate { SendToSupport(); };
            Controls.Add(support);
            github.Text = "Отправить и открыть GitHub";
            github.SetBounds(349, 461, 307, 38);
            github.Click += delegate { SendOrOpenGitHub(); };
            Controls.Add(github);
            subject.TextChanged += delegate { UpdateActions(); };
            description.TextChanged += delegate { UpdateActions(); };

            // Only closing by the user is blocked during a send; other close reasons are not
            // cancelled.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (sending && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
            };
            // Runs once at the end so the buttons start disabled until data and both text fields
            // exist.
            UpdateActions();
            }

        Label AddLabel(string value, int x, int y, int width, int height, Font font = null)
            {
            Label label = new Label { Text = value, Font = font ?? Font };
            label.SetBounds(x, y, width, height);
            Controls.Add(label);
            return label;
            }

        /// <summary>
        /// Holds the form and capture for the Shown handler: Collect runs capture.Read in the
        /// background and ready stores the result and updates the status.
        /// </summary>
        sealed class BugReportCollector
            {
            public BugReportDialog form;
            public BugReportCapture capture;

            public void Collect(object sender, EventArgs e)
                {
                // A failed read leaves data null, so preview and both send buttons stay disabled.
                form.Run(capture.Read, ready, delegate(Exception error)
                    {
                    form.status.Text = "Не удалось собрать снимок диагностики.";
                    });
                }

            void ready(object report)
                {
                form.data = (BugReportData)report;
                form.status.Text = form.data.Limited ? "Снимок готов. Часть записей недоступна или не поместилась." : "Снимок готов. Его можно посмотреть перед отправкой.";
                form.UpdateActions();
                }
            }

        /// <summary>
        /// Recomputes control states from data, sending and supportNumber; called after every state
        /// change and on each text edit.
        /// </summary>
        void UpdateActions()
            {
            preview.Enabled = data != null;
            // After a support receipt, the fields and send buttons are locked, so the accepted
            // title and description can no longer change.
            bool editable = !sending && supportNumber == null;
            bool ready = data != null && editable && subject.Text.Trim().Length > 0 && description.Text.Trim().Length > 0;
            support.Enabled = github.Enabled = ready;
            subject.Enabled = description.Enabled = editable;
            copy.Enabled = !sending;
            }

        /// <summary>
        /// Shows the snapshot read-only in a modal window with one tab for station state and one
        /// for each log.
        /// </summary>
        void Preview()
            {
            if (data == null) return;
            using (Form dialog = new Form
                {
                Text = "Диагностика для zenvera.com",
                StartPosition = FormStartPosition.CenterParent,
                Size = new System.Drawing.Size(800, 520),
                Font = Font,
                MinimizeBox = false
                })
            {
            BrandUi.ApplyIcon(dialog);
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            System.Collections.Generic.List<string> state = new System.Collections.Generic.List<string>();
            state.Add("AutoCQ " + data.AutoCqVersion);
            state.Add("JTDX " + data.JtdxVersion);
            state.Add("UTC " + data.FromUtc + " – " + data.ToUtc);
            // Each State entry becomes one "key = value" line after the version and time-range
            // lines.
            state.AddRange(System.Linq.Enumerable.Select(data.State, delegate(System.Collections.Generic.KeyValuePair<string, string> pair)
                {
                return pair.Key + " = " + pair.Value;
                }));
            AddPreview(tabs, "Состояние станции", string.Join(Environment.NewLine, state.ToArray()));
            AddPreview(tabs, "События AutoCQ", data.AutoCqLog);
            AddPreview(tabs, "События JTDX", data.JtdxLog);
            dialog.Controls.Add(tabs);
            dialog.ShowDialog(this);
            }
            }

        /// <summary>
        /// An empty log shows a placeholder. Newlines become Environment.NewLine because a
        /// multiline TextBox breaks lines only on CRLF.
        /// </summary>
        static void AddPreview(TabControl tabs, string label, string text)
            {
            TabPage page = new TabPage(label);
            page.Controls.Add(new TextBox
                {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Multiline = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                Text = text.Length == 0 ? "За этот отрезок записей нет." : text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine)
                });
            tabs.TabPages.Add(page);
            }

        void SendToSupport()
            {
            if (data == null) return;
            string title = subject.Text.Trim(), description = this.description.Text.Trim();
            // The support copy is rebuilt only when the trimmed title or description changed, so a
            // retry after a failure resends the same RequestId and number.
            if (supportReport == null || supportReport.Title != title || supportReport.Description != description) supportReport = data.ForSupport(title, description);
            Send(supportReport, "Отправляю отчёт в поддержку…", delegate(string receipt)
                {
                supportNumber = receipt;
                copy.Text = "Скопировать номер";
                copy.Visible = true;
                status.Text = "Отчёт принят поддержкой." + Environment.NewLine + receipt;
                });
            }

        void SendOrOpenGitHub()
            {
            // After the first successful send, the button only reopens the draft and sends nothing
            // again.
            if (githubNumber != null) { OpenDraft(); return; }
            Send(data, "Отправляю диагностику на zenvera.com…", delegate(string receipt)
                {
                githubNumber = receipt;
                copy.Visible = true;
                github.Text = "Открыть черновик GitHub";
                OpenDraft();
                });
            }

        void Send(BugReportData report, string progress, Action<string> complete)
            {
            // A demo dialog never sends; it only reports that the data is for practice.
            if (demo) { status.Text = "Демонстрационный отчёт. Можно просмотреть учебные данные."; return; }
            // The sending guard ignores a second click while a request is in flight.
            if (report == null || sending) return;
            sending = true;
            UpdateActions();
            status.Text = progress;
            // Send runs on a worker. The success path clears sending before complete, so the final
            // UpdateActions sees both the new number and the idle state.
            Run(delegate { return BugReportClient.Send(report, BugReportClient.Endpoint); }, delegate(object receipt)
                {
                sending = false;
                complete((string) receipt);
                UpdateActions();
                }, SendFailed);
            }

        /// <summary>
        /// Clears sending first so the user can retry. A 429 response gets its own message; any
        /// other failure, including one without a response, gets the general one.
        /// </summary>
        void SendFailed(Exception error)
            {
            sending = false;
            UpdateActions();
            WebException web = error as WebException;
            HttpWebResponse response = web == null ? null : web.Response as HttpWebResponse;
            // The HTTP response carried by the exception is disposed after its status is read.
            if (response != null) using (response)
                if (response.StatusCode == (HttpStatusCode)429)
                    {
                    status.Text = "Сайт временно ограничил отправку. Повторите позже из этого окна.";
                    return;
                    }
            status.Text = "Не удалось отправить отчёт. Проверьте связь и повторите из этого окна.";
            }

        string DraftBody()
            {
            return BugReportClient.IssueBody(description.Text, data.AutoCqVersion, githubNumber);
            }

        /// <summary>
        /// Opens the issue draft in the default browser. When the full address would exceed
        /// DraftUrl's limit, the body goes to the clipboard and only the title is put in the
        /// address.
        /// </summary>
        void OpenDraft()
            {
            status.Text = githubNumber + Environment.NewLine + "Проверьте черновик и опубликуйте его на GitHub.";
            // Win32Exception derives from ExternalException, so its catch must stay first.
            // Clipboard failures reach the second catch.
            try
                {
                string url = BugReportClient.DraftUrl(subject.Text.Trim(), DraftBody());
                if (url == null)
                    {
                    Clipboard.SetText(DraftBody());
                    url = BugReportClient.Issues + "?title=" + Uri.EscapeDataString(subject.Text.Trim());
                    status.Text = githubNumber + Environment.NewLine + "Описание скопировано. Вставьте его в черновик GitHub (Ctrl+V).";
                    }
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
            catch (System.ComponentModel.Win32Exception)
                {
                status.Text = githubNumber + Environment.NewLine + "GitHub не открылся. Можно повторить или скопировать текст.";
                }
            catch (ExternalException)
                {
                status.Text = githubNumber + Environment.NewLine + "Буфер обмена занят. Попробуйте ещё раз.";
                }
            }

        /// <summary>
        /// After a support receipt, copies that number; otherwise copies the draft body, which
        /// carries the GitHub report number.
        /// </summary>
        void CopyReport()
            {
            string number = supportNumber ?? githubNumber;
            try
                {
                Clipboard.SetText(supportNumber ?? DraftBody());
                status.Text = number + Environment.NewLine + (supportNumber == null ? "Описание и номер скопированы." : "Номер скопирован.");
                }
            catch (ExternalException)
                {
                status.Text = number + Environment.NewLine + "Буфер обмена занят. Попробуйте ещё раз.";
                }
            }

        /// <summary>
        /// BackgroundWorker raises RunWorkerCompleted on the thread that started it, here the UI
        /// thread, so success and fail may touch controls. An exception from work arrives as
        /// e.Error and goes to fail.
        /// </summary>
        void Run(Func<object> work, Action<object> success, Action<Exception> fail)
            {
            System.ComponentModel.BackgroundWorker worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e) { e.Result = work(); };
            worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
                {
                worker.Dispose();
                // A form closed and disposed before the work finishes ignores the result.
                if (IsDisposed) return;
                if (e.Error == null) success(e.Result); else fail(e.Error);
                };
            worker.RunWorkerAsync();
            }

        /// <summary>
        /// Builds a demo window from fixed sample data; the demo flag makes Send stop at a status
        /// message.
        /// </summary>
        public static BugReportDialog CreateDemo(string version)
            {
            BugReportData frame = new BugReportData
                {
                AutoCqVersion = version,
                JtdxVersion = "2.2.160-32A-rc10",
                FromUtc = "2026-01-15T12:20:00.0000000+00:00",
                ToUtc = "2026-01-15T12:40:00.0000000+00:00",
                AutoCqLog = "2026-01-15T12:38:00.000Z Мониторинг включён.",
                JtdxLog = "2026-01-15T12:39:45.000Z -10 0.1 1350 ~ CQ W2ABC FN31",
                State = new System.Collections.Generic.Dictionary<string, string> { { "mode", "FT8" }, { "monitoring", "True" } }
                };
            BugReportDialog form = new BugReportDialog(frame, true);
            // The demo sets data directly instead of collecting, so preview works at once and the
            // send buttons become enabled.
            form.data = frame;
            form.subject.Text = "Мониторинг пропустил одну станцию";
            form.description.Text = "После завершения связи следующая станция из очереди пропустилась." + Environment.NewLine
                + "Ожидал, что AutoCQ ответит ей в ближайшем периоде.";
            form.status.Text = "Снимок готов. Его можно посмотреть перед отправкой.";
            form.UpdateActions();
            return form;
            }
        }
    }

/*
 * Tails the monthly decode text file, relays UDP datagrams between one local client and an
 * optional upstream endpoint, and turns ADIF logs into per-band, per-mode contact sets. A country
 * table parsed from cty.dat text maps callsigns to DXCC entities, by exact alias first and then by
 * longest prefix. MonitorTargets combines that lookup with configured calls and wildcard masks to
 * decide which heard stations may be tried. When one-per-band is on, it also remembers which
 * targets are done. LogTail.Read and UdpBridge.Poll do nothing on their own and must be called
 * repeatedly by their owner.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace JtdxAutoCq
{
    /// <summary>
    /// Follows yyyyMM_ALL.TXT for the current UTC month, keeping a byte offset and any unterminated
    /// text between calls so that each complete line is passed to onLine once.
    /// </summary>
    public sealed class LogTail
    {
        private readonly string directory;
        private string file;
        /// <summary>
        /// Byte position up to which the file has been consumed.
        /// </summary>
        private long offset;
        /// <summary>
        /// Text after the last newline of the previous read; it is prepended to the next chunk.
        /// </summary>
        private string remainder = "";

        public LogTail(string directory) { this.directory = directory; Reset(); }
        public void Reset()
        {
            file = Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMM") + "_ALL.TXT");
            // Starting at the current end skips lines already present at construction or reset; a
            // missing file starts at 0, so its first content is read in full.
            offset = File.Exists(file) ? new FileInfo(file).Length : 0;
            remainder = "";
        }
        public void Read(Action<string> onLine)
        {
            string actual = Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMM") + "_ALL.TXT");
            // When the UTC month changes, the file name differs and the new file is read from its
            // beginning.
            if (actual != file) { file = actual; offset = 0; remainder = ""; }
            if (!File.Exists(file)) return;
            // The sharing flags let the file stay open here while the writer appends to it or
            // replaces it.
            using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                // A file shorter than the offset was truncated or replaced, so reading restarts at
                // 0 and the stale partial line is dropped.
                if (stream.Length < offset) { offset = 0; remainder = ""; }
                if (stream.Length == offset) return;
                stream.Position = offset;
                // At most 256 KiB is read per call and offset advances only by what was read, so
                // 600 KiB of pending data takes three calls: 256, 256, then 88 KiB.
                byte[] data = new byte[(int)Math.Min(256 * 1024, stream.Length - offset)];
                int count = stream.Read(data, 0, data.Length);
                offset += count;
                string text = remainder + Encoding.UTF8.GetString(data, 0, count);
                int last = text.LastIndexOf('\n');
                // Without a newline, the text is kept only while it is under 64 Ki characters;
                // longer text is discarded, so a file without newlines cannot grow the buffer
                // without bound.
                if (last < 0) { remainder = text.Length < 64 * 1024 ? text : ""; return; }
                // CR before each newline is removed, and the text after the last newline stays in
                // remainder: "a\r\nb\nc" yields "a" and "b" and keeps "c".
                foreach (string row in text.Substring(0, last).Split('\n')) onLine(row.TrimEnd('\r'));
                remainder = text.Substring(last + 1);
            }
        }
    }

    /// <summary>
    /// Loopback UDP relay: datagrams from a client whose packet Id matches expectedId are reported
    /// through Received and forwarded to Upstream, and datagrams from Upstream go back to that
    /// client. Client latches to the first matching sender until ResetClient or a type 6 packet
    /// clears it.
    /// </summary>
    public sealed class UdpBridge : IDisposable
    {
        /// <summary>
        /// When null, nothing is forwarded and every datagram is handled as coming from a client.
        /// </summary>
        public IPEndPoint Upstream;
        readonly System.Net.Sockets.UdpClient socket;
        readonly string expectedId;
        public IPEndPoint Client { get; private set; }
        /// <summary>
        /// Reads the bound port, so a constructor port of 0 yields a system-assigned port that can
        /// be read back here.
        /// </summary>
        public int Port { get { return ((IPEndPoint)socket.Client.LocalEndPoint).Port; } }
        /// <summary>
        /// No-op defaults let Poll invoke Received and Error without null checks.
        /// </summary>
        public Action<QtPacket> Received = _ => { };
        public Action<string> Error = _ => { };

        public UdpBridge(int port, string expectedId)
        {
            this.expectedId = expectedId;
            socket = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            socket.Client.ExclusiveAddressUse = true;
            // Binds to loopback only, with exclusive use so no other socket shares the port.
            // A failed bind closes the socket, since no owner holds it yet.
            try { socket.Client.Bind(new IPEndPoint(IPAddress.Loopback, port)); } catch (System.Net.Sockets.SocketException) { socket.Close(); throw; }
            try { socket.Client.IOControl(-1744830452, new byte[4], null); } catch (System.Net.Sockets.SocketException) { }
        }
        public void ResetClient() { Client = null; }
        /// <summary>
        /// Does nothing until a client has been latched.
        /// </summary>
        public void SendToClient(byte[] data) { if (Client != null) socket.Send(data, data.Length, Client); }
        public void Poll()
        {
            // Handles at most 300 datagrams per call so a flood cannot hold the caller; the rest
            // wait for the next Poll.
            for (int i = 0; i < 300 && socket.Available > 0; i++)
            {
                IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                byte[] data = socket.Receive(ref remote);
                // Upstream datagrams only go to the client and never reach Received; any that fail
                // to parse, or that have type 52 or 53, are dropped.
                if (Upstream != null && remote.Equals(Upstream)) {
                    try {
                        QtPacket update = QtPacket.Parse(data);
                        if (update.Type == 52 || update.Type == 53) continue;
                    }
                    catch (InvalidDataException) { continue; }
                    catch (EndOfStreamException) { continue; }
                    catch (DecoderFallbackException) { continue; }
                    SendToClient(data); continue; }
                QtPacket packet;
                try { packet = QtPacket.Parse(data); } catch (Exception) { continue; }
                // Packets with another Id, or from a second sender while a client is latched, are
                // dropped without being forwarded.
                if (packet.Id != expectedId) continue;
                if (Client != null && !Client.Equals(remote)) continue;
                Client = remote; Received(packet);
                if (Upstream != null) {
                    // A failed send upstream is reported through Error instead of ending the poll
                    // loop.
                    try { socket.Send(data, data.Length, Upstream); }
                    catch (System.Net.Sockets.SocketException ex) { Error(ex.Message); }
                }
                // After a type 6 packet the client is cleared, so the next matching sender becomes
                // the client.
                if (packet.Type == 6) Client = null;
            }
        }
        public void Dispose() { socket.Close(); }
    }

    public sealed class DxccCountry
    {
        public readonly string Prefix;
        public readonly string Name;
        public DxccCountry(string prefix, string name) { Prefix = prefix; Name = name; }
    }
    /// <summary>
    /// Country table from cty.dat text. Lines starting in column 0 are colon-separated headers with
    /// the name in field 0 and the primary prefix in field 7. The indented lines that follow list
    /// comma-separated aliases for that entity: '=' marks an exact full callsign, and anything else
    /// is a prefix.
    /// </summary>
    public sealed class DxccCountries
    {
        readonly Dictionary<string, DxccCountry> exact = new Dictionary<string, DxccCountry>();
        readonly Dictionary<string, DxccCountry> prefixes = new Dictionary<string, DxccCountry>();
        readonly List<DxccCountry> countries = new List<DxccCountry>();
        /// <summary>
        /// Keeps only the leading callsign characters of a token, so "UA9(17)" or "UA9;" both give
        /// "UA9".
        /// </summary>
        static readonly Regex Alias = new Regex("^=?[A-Z0-9/]+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures the letters before the call-area digits, with an optional leading digit 2–9:
        /// "W1AW" gives "W" and "9A1A" gives "9A".
        /// </summary>
        static readonly Regex CallArea = new Regex(@"^([2-9]?[A-Z]{1,2})\d{1,4}", RegexOptions.CultureInvariant);

        public IEnumerable<DxccCountry> Countries { get { return countries; } }
        public static DxccCountries Load(string path) { return Parse(File.ReadLines(path)); }
        internal static DxccCountries Parse(IEnumerable<string> lines)
        {
            DxccCountries result = new DxccCountries();
            DxccCountry country = null;
            foreach (string raw in lines)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                if (!char.IsWhiteSpace(raw[0]))
                {
                    string[] fields = raw.Split(':');
                    // A header with fewer than 9 fields sets country to null, so its alias lines
                    // are ignored. The prefix is upper-cased; the name keeps its case.
                    country = fields.Length >= 9 ? new DxccCountry(fields[7].Trim().ToUpperInvariant(), fields[0].Trim()) : null;
                    if (country != null) result.countries.Add(country);
                    continue;
                }
                if (country == null) continue;
                foreach (string token in raw.Split(','))
                {
                    string alias = Alias.Match(token.Trim()).Value;
                    if (alias.Length == 0) continue;
                    // A repeated alias overwrites the earlier one, so the last entity listing it
                    // wins.
                    if (alias[0] == '=') result.exact[alias.Substring(1)] = country;
                    else result.prefixes[alias] = country;
                }
            }
            // Input without any entity or any prefix alias is rejected with InvalidDataException.
            if (result.countries.Count == 0 || result.prefixes.Count == 0) throw new InvalidDataException("В справочнике cty.dat нет стран DXCC.");
            return result;
        }
        public DxccCountry Find(string callsign)
        {
            // Clean trims, strips angle brackets and upper-cases, so "<w1aw/p>" becomes "W1AW/P";
            // the exact lookup then uses the whole string, suffixes included.
            string call = Callsign.Clean(callsign);
            DxccCountry result;
            if (exact.TryGetValue(call, out result)) return result;
            string[] parts = call.Split('/');
            // An MM or AM part after the base call gives no country.
            if (parts.Skip(1).Any(part => part == "MM" || part == "AM")) return null;
            string probe = parts[0];
            for (int i = 1; i < parts.Length; i++)
            {
                string part = parts[i];
                // These suffixes leave probe unchanged.
                if (part == "P" || part == "M" || part == "A" || part == "QRP" || part == "LH") continue;
                // A numeric part replaces the call area: "W1AW/4" gives "W" plus "4", so "W4". If
                // CallArea does not match, the digits are appended to the whole base.
                if (part.Length > 0 && part.All(char.IsDigit))
                {
                    Match qualified = CallArea.Match(probe);
                    probe = (qualified.Success ? qualified.Groups[1].Value : probe) + part;
                }
                else if (part.Length < probe.Length && prefixes.ContainsKey(part)) probe = part;
            }
            // Longest-prefix search: "W4" tries "W4" and then "W", and the first listed candidate
            // wins; null if none is listed.
            for (int length = probe.Length; length > 0; length--)
            {
                string candidate = probe.Substring(0, length);
                // A direct 5-character KG4 call is Guantanamo; the general KG4 prefix is the USA.
                if (candidate == "KG4" && probe.Length != 5) candidate = "AA";
                if (prefixes.TryGetValue(candidate, out result)) return result;
            }
            return null;
        }
    }

    /// <summary>
    /// Matches a heard call against monitor targets: exact calls, DXCC names via the dxcc callback,
    /// and wildcard masks. Each target has a key such as "call/X", "dxcc/NAME" or "mask/PATTERN".
    /// With one-per-band, keys passed to Complete are remembered as worked.
    /// </summary>
    public sealed class MonitorTargets
    {
        readonly HashSet<string> countries;
        readonly HashSet<string> calls;
        readonly Dictionary<string, Regex> masks;
        readonly Func<string, string> dxcc;
        /// <summary>
        /// Filled from the log at construction and by Complete; this class never removes keys.
        /// </summary>
        readonly HashSet<string> worked = new HashSet<string>();
        readonly bool onePerBand;

        public MonitorTargets(AutoCqOptions options, Func<string, string> dxccForCall, IEnumerable<string> log)
        {
            countries = new HashSet<string>(options.MonitorDxcc, StringComparer.OrdinalIgnoreCase);
            calls = new HashSet<string>(options.MonitorCalls);
            // After Regex.Escape, "*" and "?" appear as "\*" and "\?" and are replaced, so "K?ABC"
            // becomes \AK[A-Z0-9/]ABC\z. Matching is case-sensitive, and Validate upper-cases
            // masks before they get here.
            masks = options.MonitorMasks.ToDictionary(mask => mask, mask => new Regex("\\A" +
                Regex.Escape(mask).Replace(@"\*", "[A-Z0-9/]*").Replace(@"\?", "[A-Z0-9/]") + "\\z", RegexOptions.CultureInvariant));
            dxcc = dxccForCall;
            onePerBand = options.MonitorOnePerBand;
            // Each logged call marks its matching targets as worked, so targets already in the log
            // start out blocked.
            if (onePerBand && log != null) foreach (string call in log) Complete(call);
        }
        public static string[] NormalizeCalls(IEnumerable<string> values)
        {
            // Require throws on the first invalid call, rejecting the whole list; duplicates left
            // after cleaning are removed.
            return (values ?? new string[0]).Select(Callsign.Require).Distinct().ToArray();
        }
        public static string[] NormalizeMasks(IEnumerable<string> values)
        {
            return (values ?? new string[0]).Select(value =>
            {
                string mask = Callsign.Clean(value);
                // A mask must be 1–30 characters of letters, digits, '/', '*' or '?' and contain
                // at least one wildcard.
                if (!Regex.IsMatch(mask, @"\A[A-Z0-9/*?]{1,30}\z", RegexOptions.CultureInvariant) || !mask.Any(c => c == '*' || c == '?'))
                    throw new InvalidOperationException("Укажите маску позывного со знаками * или ?, например JA* или K?ABC.");
                // Runs of '*' collapse, so "JA**" becomes "JA*" and then dedupes with "JA*".
                return Regex.Replace(mask, @"\*+", "*");
            }).Distinct().ToArray();
        }
        public bool CanTry(string call) { return Eligibility(call) == MonitorEligibility.Ready; }
        internal MonitorEligibility Eligibility(string call)
        {
            // All matched target families must finish their one-per-band cycle. This
            // prevents a broad DXCC target from repeatedly queueing a call chosen
            // earlier by an explicit callsign or mask target.
            bool blocked = false;
            foreach (string key in Matching(call))
            {
                // A call matching a worked "dxcc/X" and an unworked "mask/JA*" is Ready; if both
                // are worked it is Worked; if it matches nothing it is Outside.
                if (!onePerBand || !worked.Contains(key)) return MonitorEligibility.Ready;
                blocked = true;
            }
            return blocked ? MonitorEligibility.Worked : MonitorEligibility.Outside;
        }
        /// <summary>
        /// Does nothing when one-per-band is off, so worked stays empty.
        /// </summary>
        public void Complete(string call) { if (onePerBand) foreach (string key in Matching(call)) worked.Add(key); }
        IEnumerable<string> Matching(string call)
        {
            call = Callsign.Clean(call);
            // The exact check uses the cleaned string, so "W1AW/P" does not match a "W1AW" target.
            if (calls.Contains(call)) yield return "call/" + call;
            // The dxcc callback is only called when DXCC targets exist. The set compares names
            // case-insensitively, and the key is upper-cased so that different casings share one
            // key.
            if (countries.Count > 0)
            {
                string country = dxcc(call);
                if (country != null && countries.Contains(country)) yield return "dxcc/" + country.ToUpperInvariant();
            }
            foreach (KeyValuePair<string, Regex> mask in masks)
                if (mask.Value.IsMatch(call)) yield return "mask/" + mask.Key;
        }
    }
    /// <summary>
    /// Parses ADIF text into LogbookQso records and returns the calls worked on a band, optionally
    /// limited to a mode, for a given own call. A record without BAND gets its band from FREQ using
    /// the band-edge table.
    /// </summary>
    public static class JtdxAdif
    {
        static readonly string[] Bands = { "2190m","630m","560m","160m","80m","60m","40m","30m","20m","17m","15m","12m","10m","8m","6m","5m",
            "4m","2m","1.25m","70cm","33cm","23cm","13cm","9cm","6cm","3cm","1.25cm","6mm","4mm","2.5mm","2mm","1mm","submm" };
        /// <summary>
        /// Row i holds inclusive MHz edges for Bands[i], so both arrays must keep the same length
        /// and order.
        /// </summary>
        static readonly double[,] Ranges =
        {
            {.1357,.1378},{.472,.479},{.501,.504},{1.8,2},{3.5,4},{5.06,5.45},{7,7.3},{10.1,10.15},{14,14.35},{18.068,18.168},
            {21,21.45},{24.89,24.99},{28,29.7},{40,45},{50,54},{54.000001,69.9},{70,71},{144,148},{222,225},{420,450},{902,928},
            {1240,1300},{2300,2450},{3300,3500},{5650,5925},{10000,10500},{24000,24250},{47000,47200},{75500,81000},
            {119980,120020},{142000,149000},{241000,250000},{300000,7500000}
        };
        /// <summary>
        /// Matches "&lt;NAME&gt;", "&lt;NAME:len&gt;" or "&lt;NAME:len:T&gt;" in any case; group 2
        /// is the data length.
        /// </summary>
        static readonly Regex Tag = new Regex(@"<([A-Z_][A-Z_0-9]*)(?::([0-9]+)(?::[A-Z])?)?>",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        static readonly HashSet<string> ContactFields = new HashSet<string>
        {
            "CALL","BAND","FREQ","STATION_CALLSIGN","SWL","MODE","SUBMODE","QSO_DATE","TIME_ON","QSO_DATE_OFF","TIME_OFF"
        };
        internal static readonly IList<string> BandNames = new List<string>(Bands).AsReadOnly();

        public static string Band(double frequencyHz)
        {
            // 14074000 Hz is 14.074 MHz, which falls in {14,14.35} and gives "20m"; a frequency
            // between ranges gives null.
            double mhz = frequencyHz / 1e6;
            for (int i = 0; i < Bands.Length; i++)
                if (mhz >= Ranges[i, 0] && mhz <= Ranges[i, 1]) return Bands[i];
            return null;
        }
        public static HashSet<string> WorkedCalls(string file, string band, string ownCall, string mode = null)
        {
            // A null or empty band returns an empty set without reading the file.
            return string.IsNullOrEmpty(band) ? new HashSet<string>() : Worked(Contacts(file), band, ownCall, mode);
        }
        internal static HashSet<string> WorkedCallsFromText(string text, string band, string ownCall, string mode = null)
        {
            return string.IsNullOrEmpty(band) ? new HashSet<string>() : Worked(ContactsFromText(text), band, ownCall, mode);
        }
        static HashSet<string> Worked(IEnumerable<LogbookQso> contacts, string band, string ownCall, string mode)
        {
            // Band and mode compare case-insensitively, a null mode accepts every mode, and
            // repeated calls collapse in the set.
            return new HashSet<string>(contacts
                .Where(qso => qso.BelongsTo(ownCall))
                .Where(qso => string.Equals(qso.Band, band, StringComparison.OrdinalIgnoreCase))
                .Where(qso => mode == null || string.Equals(qso.Mode, mode, StringComparison.OrdinalIgnoreCase))
                .Select(qso => qso.Call));
        }
        internal static List<LogbookQso> Contacts(string file)
        {
            if (!File.Exists(file)) return new List<LogbookQso>();
            // Shared read, write and delete access lets the log be read while another program
            // keeps it open.
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream)) return ContactsFromText(reader.ReadToEnd());
        }
        internal static List<LogbookQso> ContactsFromText(string text)
        {
            var contacts = new List<LogbookQso>();
            Dictionary<string,string> fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var match = Tag.Match(text);
            // Scanning resumes after each tag's value, so a '<' inside data is never taken as a
            // tag. EOH clears fields so header values cannot leak into the first record, and each
            // EOR builds a record from the fields gathered since the last clear.
            while (match.Success) {
                string tag = match.Groups[1].Value.ToUpperInvariant();
                int valueStart = match.Index + match.Length;
                if (tag == "EOH" || tag == "EOR") {
                    if (tag == "EOR") { var qso = Contact(fields); if (qso != null) contacts.Add(qso); }
                    fields.Clear();
                } else if (match.Groups[2].Success) {
                    int length;
                    // A length that cannot be parsed or runs past the end stops parsing; finished
                    // records are kept and the unterminated one is lost.
                    if (!int.TryParse(match.Groups[2].Value, out length) || length > text.Length - valueStart) break;
                    // Fields not in ContactFields are skipped by their length. A tag without a
                    // length, other than EOH or EOR, has no value, and scanning continues right
                    // after it.
                    if (ContactFields.Contains(tag)) fields[tag] = text.Substring(valueStart, length).Trim();
                    valueStart += length;
                }
                match = Tag.Match(text, valueStart);
            }
            return contacts;
        }
        /// <summary>
        /// Returns null for an invalid CALL, SWL set to Y, or no band from either BAND or FREQ.
        /// FREQ is read in MHz, so "14.074" becomes 14074000 Hz and then "20m".
        /// </summary>
        static LogbookQso Contact(Dictionary<string,string> fields)
        {
            string call = Callsign.Parse(Read(fields, "CALL"));
            if (call == null || string.Equals(Read(fields, "SWL"), "Y", StringComparison.OrdinalIgnoreCase)) return null;
            string band = Read(fields, "BAND");
            double frequency;
            if (band.Length == 0 && double.TryParse(Read(fields, "FREQ"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out frequency)) band = Band(frequency * 1e6) ?? "";
            if (band.Length == 0) return null;
            // SUBMODE takes precedence over MODE when both are present.
            string mode = Read(fields, "SUBMODE"); if (mode.Length == 0) mode = Read(fields, "MODE");
            string dateOn = Read(fields, "QSO_DATE"), dateOff = Read(fields, "QSO_DATE_OFF");
            // The end time uses QSO_DATE when QSO_DATE_OFF is absent.
            return new LogbookQso { Call = call, Station = Callsign.Clean(Read(fields, "STATION_CALLSIGN")),
                Band = band.ToLowerInvariant(), Mode = mode.ToUpperInvariant(), StartedUtc = LogbookQso.ReadUtc(dateOn,
                    Read(fields, "TIME_ON")), EndedUtc = LogbookQso.ReadUtc(dateOff.Length == 0 ? dateOn : dateOff, Read(fields, "TIME_OFF")) };
        }
        /// <summary>
        /// A missing key gives "" rather than null, so callers test Length.
        /// </summary>
        static string Read(Dictionary<string, string> fields, string key)
        {
            string value;
            return fields.TryGetValue(key, out value) ? value : "";
        }
    }
}

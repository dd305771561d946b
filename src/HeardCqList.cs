/*
 * Tracks stations heard calling CQ, or signing off from a contact, on the current frequency, mode
 * and own call, and picks the next one to call. Observe filters each decode by mode and age,
 * splits it into words and creates or updates one CqStation row per station; later calls to
 * Attempt, Failed, Complete and Retry set that row's retry times and worked flag. Fresh, CanTry
 * and Next read those same fields to choose a target, and State turns them into a status text.
 * Every change raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace JtdxAutoCq
{
    public sealed class HeardCqList
    {
        /// <summary>
        /// At most 200 rows; the row with the oldest HeardUtc is evicted when that is passed.
        /// </summary>
        private readonly List<CqStation> rows = new List<CqStation>();
        /// <summary>
        /// Completed calls, kept apart from the rows so that a worked mark outlives eviction of its
        /// row; emptied only when the context changes.
        /// </summary>
        private readonly HashSet<string> worked = new HashSet<string>();
        /// <summary>
        /// Signoff decodes by replay key, pruned after 120 s and capped at 200, so that a later
        /// visible two-word decode can take back the full three-word text.
        /// </summary>
        private readonly Dictionary<string, SignoffReplay> signoffReplays = new Dictionary<string, SignoffReplay>();
        private static readonly char[] DecodeAnnotations = new[] { '^', '*', '?', 'a' };
        private sealed class SignoffReplay { public DecodedMessage Decode; public DateTime HeardUtc; }
        private string context;
        public System.Action Changed = delegate { };
        public System.Collections.ObjectModel.ReadOnlyCollection<CqStation> Rows { get { return rows.AsReadOnly(); } }

        public void SetContext(RadioStatus status)
        {
            // The context key joins frequency, mode and cleaned own call; any difference empties
            // all three collections.
            var next = status.Frequency + "/" + status.Mode + "/" + Callsign.Clean(status.DeCall);
            if (next == context) return;
            rows.Clear(); worked.Clear(); signoffReplays.Clear(); context = next;
            Changed();
        }

        public void Invalidate()
        {
            foreach (var row in rows) row.Available = false;
            Changed();
        }

        public void InvalidateCall(string call)
        {
            var row = Find(call);
            if (row == null) return;
            row.Available = false;
            Changed();
        }

        public void Observe(DecodedMessage decode, RadioStatus status, DateTime now) { Observe(decode, status, now, true); }

        public void Observe(DecodedMessage decode, RadioStatus status, DateTime now, bool visible)
        {
            if (status == null || decode == null || decode.OffAir || (status.Mode != "FT8" && status.Mode != "FT4")) return;
            // && binds tighter than ||, so FT8 needs decode mode "~" and FT4 needs ":" or "+".
            if (status.Mode == "FT8" && decode.Mode != "~" || status.Mode == "FT4" && decode.Mode != ":" && decode.Mode != "+") return;
            var words = MessageWords(decode);
            var heard = decode.UtcTime(now);
            // Decodes timed more than 2 s ahead of now, older than 120 s, or with fewer than two
            // words are dropped.
            if (heard > now.AddSeconds(2) || (now - heard).TotalSeconds > 120 || words.Length < 2) return;
            // The key holds time, mode, audio offset, SNR and the first two words, so a shortened
            // copy of the same transmission finds the stored signoff.
            var replayKey = heard.Ticks + "/" + decode.Mode + "/" + decode.DeltaFrequency + "/" + decode.Snr + "/" + words[0] + "/" + words[1];
            foreach (var key in signoffReplays.Where(item => now - item.Value.HeardUtc > TimeSpan.FromSeconds(120)).Select(item => item.Key).ToArray())
                signoffReplays.Remove(key);
            SignoffReplay replay;
            // Only a visible two-word decode whose DT is within 0.06 s of the stored one gets its
            // text restored; the copy keeps the caller's decode unchanged.
            if (visible && words.Length == 2 && signoffReplays.TryGetValue(replayKey, out replay) && Math.Abs(replay.Decode.DeltaTime - decode.DeltaTime) < .06)
            {
                decode = decode.Copy(); decode.Message = replay.Decode.Message; words = MessageWords(decode);
            }
            var me = Callsign.Clean(status.DeCall);
            var isCq = words[0] == "CQ" || words[0] == "CQDX" || words[0] == "QRZ";
            // CQ lines take effect only when visible.
            if (isCq && !visible) return;
            string station = null;
            if (isCq)
            {
                // Words 1–3 are scanned, skipping any that match the grid-locator pattern; the
                // first word that Callsign.Parse accepts is the station. In "CQ K1ABC FN42",
                // "K1ABC" is taken.
                for (var i = 1; i < words.Length && i < 4; i++)
                    if (!Regex.IsMatch(words[i], @"^[A-R]{2}\d{2}(?:[A-X]{2})?$")) { station = Callsign.Parse(words[i]); if (station != null) break; }
            }
            else if (words.Length >= 3)
                station = Callsign.Parse(words[1]);
            if (station == null || station == me) return;
            var sender = Callsign.Clean(words[0]);
            var myBase = BaseCall(me);
            var senderBase = BaseCall(sender);
            // True only when neither sender nor station shares our base call, the two differ, and
            // the sender is "<...>" or parses as a callsign.
            var addressedToOtherCall = senderBase != myBase && BaseCall(station) != myBase && sender != station &&
                (words[0] == "<...>" || Callsign.Parse(sender) != null);
            // A signoff is a three-word non-CQ message to another station that ends in 73, RRR or
            // RR73; the station is words[1].
            var signoff = !isCq && addressedToOtherCall && words.Length == 3 && (words[2] == "73" || words[2] == "RRR" || words[2] == "RR73") ? words[2] : null;
            if (signoff != null)
            {
                signoffReplays[replayKey] = new SignoffReplay { Decode = decode.Copy(), HeardUtc = heard };
                if (signoffReplays.Count > 200) signoffReplays.Remove(signoffReplays.OrderBy(item => item.Value.HeardUtc).First().Key);
            }
            var existing = Find(station);
            // A hidden signoff never creates a row; it only marks a known station busy, and only
            // when it is newer than that station's last activity.
            if (signoff != null && !visible)
            {
                if (existing != null && heard > existing.LastActivityUtc) { existing.Busy = true; existing.LastActivityUtc = heard; existing.Activity = "Ждёт появления " + signoff + " в левом окне"; Changed(); }
                return;
            }
            // Only a CQ or a signoff creates a row; other traffic updates stations already listed.
            if (existing == null && !isCq && signoff == null) return;
            if (existing == null) { existing = new CqStation { Call = station, Worked = worked.Contains(station) }; rows.Add(existing); }
            // Out-of-order decodes older than the row's last activity are ignored; a new row
            // passes because its LastActivityUtc is still the default minimum.
            if (existing.LastActivityUtc > heard) return;
            // Ordinary traffic marks the station busy, calling us or in another contact; a CQ or
            // signoff clears busy and makes the row available with this decode.
            if (!isCq && signoff == null)
            {
                existing.Busy = true; existing.LastActivityUtc = heard;
                existing.Activity = sender == me ? "Вызывает вас" : "Занят другой связью";
            }
            else
            {
                existing.Available = true; existing.Decode = decode.Copy(); existing.HeardUtc = existing.LastActivityUtc = heard;
                existing.Signoff = signoff; existing.Busy = false; existing.Activity = null;
            }
            // Changed fires whether or not a row was evicted.
            if (rows.Count > 200) rows.Remove(rows.OrderBy(r => r.HeardUtc).First()); Changed();
        }

        /// <summary>
        /// Keeps the longer side of the first '/'. Example: "DL/K1ABC" gives 5 &lt; 2 false, so
        /// "K1ABC". "K1ABC/P" gives 1 &lt; 5, so "K1ABC". A tie keeps the part after the slash.
        /// </summary>
        private static string BaseCall(string call)
        {
            var at = call.IndexOf('/');
            if (at < 0) return call;
            return call.Length - at - 1 < at ? call.Substring(0, at) : call.Substring(at + 1);
        }
        /// <summary>
        /// Trailing whitespace goes first, then trailing annotation characters, before
        /// upper-casing: "CQ K1ABC FN42 ^" becomes "CQ", "K1ABC", "FN42", because empty entries are
        /// dropped.
        /// </summary>
        private static string[] MessageWords(DecodedMessage decode) { return (decode.Message ?? "").TrimEnd().TrimEnd(DecodeAnnotations).ToUpperInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }

        /// <summary>
        /// The argument is cleaned before comparing, while stored calls are compared as they stand.
        /// </summary>
        public CqStation Find(string call) { return rows.FirstOrDefault(r => r.Call == Callsign.Clean(call)); }

        public bool Fresh(CqStation row, DateTime now)
        {
            if (row == null || !row.Available || row.Busy || row.Decode == null || row.HeardUtc > now.AddSeconds(2)) return false;
            // CQ rows stay fresh for 120 s; signoffs for 30.5 s in FT8 ("~") and 15.5 s otherwise.
            var seconds = row.Signoff == null ? 120.0 : row.Decode.Mode == "~" ? 30.5 : 15.5;
            return now - row.HeardUtc <= TimeSpan.FromSeconds(seconds);
        }

        public bool CanTry(CqStation row, DateTime now, bool allowWorked = false) { return Fresh(row, now) && (allowWorked || !row.Worked) && now >= row.NextTryUtc; }
        public CqStation Next(DateTime now, Predicate<string> canCall = null, bool includeSignoffs = false, Predicate<CqStation> eligible = null, bool allowWorked = false)
        {
            // Newest heard first; among equal times, the one attempted longest ago.
            return rows.Where(r => CanTry(r, now, allowWorked) && (includeSignoffs || r.Signoff == null) && (canCall == null || canCall(r.Call)) && (eligible == null || eligible(r)))
                .OrderByDescending(r => r.HeardUtc).ThenBy(r => r.LastAttemptUtc).FirstOrDefault();
        }

        public void Attempt(string call, DateTime now)
        {
            var row = Find(call); if (row == null) return;
            // Any attempt blocks the call for five minutes and cancels a pending monitor retry.
            row.LastAttemptUtc = now; row.NextTryUtc = now.AddMinutes(5); row.MonitorRetryUntilUtc = DateTime.MinValue; Changed();
        }

        public void Failed(string call, DateTime now, bool monitoring = false)
        {
            var row = Find(call); if (row == null) return;
            row.NextTryUtc = now.AddMinutes(5);
            // With monitoring, the retry end equals NextTryUtc, so MonitorTimeouts lists the row
            // for those five minutes.
            row.MonitorRetryUntilUtc = monitoring ? row.NextTryUtc : DateTime.MinValue;
            Changed();
        }

        public IEnumerable<CqStation> MonitorTimeouts(DateTime now) { return rows.Where(row => row.MonitorRetryUntilUtc > now).OrderBy(row => row.MonitorRetryUntilUtc); }

        public void ClearMonitorTimeouts()
        {
            // Rows with a monitor retry become callable at once.
            foreach (var row in rows.Where(row => row.MonitorRetryUntilUtc != DateTime.MinValue)) { row.NextTryUtc = DateTime.MinValue; row.MonitorRetryUntilUtc = DateTime.MinValue; }
            Changed();
        }

        public void Complete(string call)
        {
            // Added to the worked set before the lookup, so a call with no row is still marked
            // when a row for it appears.
            call = Callsign.Clean(call); worked.Add(call);
            var row = Find(call); if (row == null) return;
            row.Worked = true; row.MonitorRetryUntilUtc = DateTime.MinValue; Changed();
        }

        public void Retry(string call)
        {
            var row = Find(call); if (row == null) return;
            worked.Remove(row.Call); row.NextTryUtc = DateTime.MinValue; row.MonitorRetryUntilUtc = DateTime.MinValue; row.Worked = false; Changed();
        }

        public string State(CqStation row, DateTime now)
        {
            // Checks run in order: worked beats busy, busy beats staleness, and staleness beats
            // the retry wait.
            if (row.Worked) return "Связь записана";
            if (row.Busy) return row.Activity;
            if (!Fresh(row, now)) return row.Signoff == null ? "Нет свежего CQ" : "Нет свежего " + row.Signoff;
            if (now < row.NextTryUtc) return "Повтор после " + row.NextTryUtc.ToLocalTime().ToString("HH:mm:ss");
            return "Можно вызвать";
        }
    }
}

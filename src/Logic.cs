/*
 * Holds the automatic-CQ settings with their copy and range checks, the decoded-message and
 * queued-station records, and callsign normalization used by both files. Validate must run before
 * the options are used: it replaces null arrays, normalizes monitor calls and masks through
 * MonitorTargets, and throws InvalidOperationException with a user-facing message on any bad
 * value.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace JtdxAutoCq
{
    public sealed class AutoCqOptions
    {
        public int Wait73Periods = 2;
        public int CallAttempts = 2;
        public int RunMinutes = 60;
        public int CqAttemptsBeforeSearch = 3;
        public int SwitchPeriodMinutes = 5;
        public int QueueMinutes = 5;
        public string[] ExcludedDxcc = new string[0];
        public string[] PriorityDxcc = new string[0];
        public bool SearchEnabled = true;
        public bool PriorityAfter73 = true;
        public bool MonitorEnabled = false;
        public bool MonitorOnePerBand = true;
        public string[] MonitorDxcc = new string[0];
        // Direct callsign and wildcard targets. Exact only: no portable variants.
        public string[] MonitorCalls = new string[0];
        public string[] MonitorMasks = new string[0];

        /// <summary>
        /// Arrays are copied with ToArray, so changing the copy's arrays leaves the original
        /// untouched; null arrays stay null.
        /// </summary>
        public AutoCqOptions Copy()
        {
            return new AutoCqOptions
            {
                Wait73Periods = Wait73Periods,
                CallAttempts = CallAttempts,
                RunMinutes = RunMinutes,
                CqAttemptsBeforeSearch = CqAttemptsBeforeSearch,
                SwitchPeriodMinutes = SwitchPeriodMinutes,
                QueueMinutes = QueueMinutes,
                ExcludedDxcc = ExcludedDxcc == null ? null : ExcludedDxcc.ToArray(),
                PriorityDxcc = PriorityDxcc == null ? null : PriorityDxcc.ToArray(),
                SearchEnabled = SearchEnabled,
                PriorityAfter73 = PriorityAfter73,
                MonitorEnabled = MonitorEnabled,
                MonitorOnePerBand = MonitorOnePerBand,
                MonitorDxcc = MonitorDxcc == null ? null : MonitorDxcc.ToArray(),
                MonitorCalls = MonitorCalls == null ? null : MonitorCalls.ToArray(),
                MonitorMasks = MonitorMasks == null ? null : MonitorMasks.ToArray()
            };
        }

        /// <summary>
        /// Normalization happens before the range checks, so a failed check can still leave arrays
        /// replaced. The limits are Wait73Periods 1–20, CallAttempts 1–5, RunMinutes 1–1440,
        /// CqAttemptsBeforeSearch 1–20, and SwitchPeriodMinutes and QueueMinutes 1–1440.
        /// </summary>
        public void Validate()
        {
            if (ExcludedDxcc == null) ExcludedDxcc = new string[0];
            if (PriorityDxcc == null) PriorityDxcc = new string[0];
            if (MonitorDxcc == null) MonitorDxcc = new string[0];
            MonitorCalls = MonitorTargets.NormalizeCalls(MonitorCalls);
            MonitorMasks = MonitorTargets.NormalizeMasks(MonitorMasks);
            if (Wait73Periods < 1 || Wait73Periods > 20 || CallAttempts < 1 || CallAttempts > 5)
                throw new InvalidOperationException("Ожидание 73: от 1 до 20 ответных периодов; вызовов без ответа: от 1 до 5.");
            if (RunMinutes < 1 || RunMinutes > 1440 || CqAttemptsBeforeSearch < 1 || CqAttemptsBeforeSearch > 20)
                throw new InvalidOperationException("Время автомата: 1–1440 минут; CQ до поиска: 1–20.");
            if (SwitchPeriodMinutes < 1 || SwitchPeriodMinutes > 1440 || QueueMinutes < 1 || QueueMinutes > 1440)
                throw new InvalidOperationException("Смена периода и хранение позывного: от 1 до 1440 минут.");
        }
    }

    public sealed class DecodedMessage
    {
        public bool IsNew, LowConfidence, OffAir;
        public uint Milliseconds, DeltaFrequency;
        public int Snr;
        public double DeltaTime;
        public string Mode, Message;

        /// <summary>
        /// Milliseconds counts from UTC midnight and is placed on now's date, then moved a day when
        /// more than 12 hours away. At now 00:05, a decode at 23:59 would land about 24 hours
        /// ahead, so it moves to the previous day.
        /// </summary>
        public DateTime UtcTime(DateTime now)
        {
            if (Milliseconds >= 86400000u) throw new InvalidDataException("Неверное время декодирования.");
            DateTime result = now.Date.AddMilliseconds(Milliseconds);
            if (result > now.AddHours(12)) result = result.AddDays(-1);
            if (result < now.AddHours(-12)) result = result.AddDays(1);
            return result;
        }
        /// <summary>
        /// A shallow copy is enough because every field is a value type or a string.
        /// </summary>
        public DecodedMessage Copy() { return (DecodedMessage)MemberwiseClone(); }
    }

    public sealed class WaitingStation
    {
        public string Call, OwnCall, Mode, PauseReason;
        public ulong Frequency;
        /// <summary>
        /// Serialized under the element name FirstHeardUtc instead of the field name.
        /// </summary>
        [XmlElement("FirstHeardUtc")]
        public DateTime QueuedUtc;
        public DateTime LastHeardUtc, PausedUtc;
        public DecodedMessage Decode;
        public bool AddedByOperator;
        /// <summary>
        /// Not serialized, so it reads back as false after loading.
        /// </summary>
        [XmlIgnore]
        public bool Available;
    }

    public static class Callsign
    {
        /// <summary>
        /// 3 to 30 characters; the first and last must be letters or digits, so a slash can appear
        /// only inside.
        /// </summary>
        static readonly Regex Valid = new Regex("^[A-Z0-9][A-Z0-9/]{1,28}[A-Z0-9]$", RegexOptions.CultureInvariant);
        public static string Clean(string call)
        {
            // Null becomes "", and surrounding whitespace and angle brackets are removed: " <w1aw>
            // " gives "W1AW".
            return (call ?? "").Trim().Trim('<', '>').ToUpperInvariant();
        }
        internal static string Parse(string call)
        {
            call = Clean(call);
            // A call also needs at least one digit and one letter, so "ABC" and "123" both give
            // null.
            return Valid.IsMatch(call) && call.Any(char.IsDigit)
                && call.Any(c => c >= 'A' && c <= 'Z') ? call : null;
        }
        public static string Require(string call)
        {
            call = Parse(call);
            if (call == null) throw new InvalidOperationException("Введите позывной латинскими буквами и цифрами.");
            return call;
        }
        public static string RequireDirect(string call)
        {
            call = Require(call);
            if (!IsDirect(call)) throw new InvalidOperationException("Для прямого вызова введите позывной до 11 знаков. Можно использовать один знак /.");
            return call;
        }
        public static bool IsDirect(string call)
        {
            // "W1AW/P" passes; "VE/W1AW/P" fails with two slashes, and anything over 11 characters
            // fails.
            return call != null && call.Length <= 11 && call.Count(c => c == '/') <= 1;
        }
    }
}

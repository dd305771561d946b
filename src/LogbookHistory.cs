/*
 * Loads the operator's main logbook into memory and answers which calls and DXCC countries were
 * already worked on a band. LogbookHistory.Read picks a path by file extension. ADIF files go to
 * JtdxAdif.Contacts. LogHX databases are first copied to a snapshot, then read by a helper
 * executable that is unpacked from the assembly resources, and its tab-separated output is parsed
 * into LogbookQso rows. WorkedCalls and WorkedDxcc then filter those rows by own call, band and
 * optional mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace JtdxAutoCq
{
    // Одна связь основного журнала: позывной корреспондента, свой позывной, диапазон, режим и время.
    internal sealed class LogbookQso
    {
        /// <summary>
        /// Station may be null or empty, which BelongsTo treats as matching any own call; for LogHX
        /// rows Band is lowercased and Mode uppercased.
        /// </summary>
        internal string Call, Station, Band, Mode;
        /// <summary>
        /// Either time is null when its date or time text did not parse.
        /// </summary>
        internal DateTime? StartedUtc, EndedUtc;

        /// <summary>
        /// Reads an ADIF date (yyyyMMdd) and time (HHmm or HHmmss) as UTC. Null when either is
        /// empty or malformed.
        /// </summary>
        internal static DateTime? ReadUtc(string date, string time)
        {
            DateTime day, clock;
            if (!DateTime.TryParseExact(date, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                || !DateTime.TryParseExact(time, new[] { "HHmm", "HHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out clock))
                return null;
            // The day parses at midnight and only the clock's time of day is added, so a time of
            // "1432" gives 14:32:00 on that day, marked as UTC rather than converted.
            return DateTime.SpecifyKind(day + clock.TimeOfDay, DateTimeKind.Utc);
        }

        /// <summary>
        /// A record without a station call belongs to any own call, as JtdxAdif.Worked counts it.
        /// </summary>
        internal bool BelongsTo(string ownCall) { return string.IsNullOrEmpty(Station) || Station == ownCall; }
    }

    // Контакты основного журнала оператора: база LogHX (.lhx2) или экспорт ADIF (.adi, .adif).
    internal sealed class LogbookHistory
    {
        /// <summary>
        /// Null for the Empty instance.
        /// </summary>
        internal readonly string Path;
        internal readonly IReadOnlyList<LogbookQso> Records;
        /// <summary>
        /// GetExtension returns null for a null Path, so Empty reports false here.
        /// </summary>
        internal bool IsLogHx { get { return string.Equals(System.IO.Path.GetExtension(Path), ".lhx2", StringComparison.OrdinalIgnoreCase); } }

        internal LogbookHistory(string path, List<LogbookQso> records)
        {
            Path = path;
            Records = records.AsReadOnly();
        }

        /// <summary>
        /// Extension matching ignores case. A .lhx2 path is accepted before any existence check,
        /// because CopyLogHx does that check itself. Any other extension except .adi and .adif
        /// throws before the file system is touched.
        /// </summary>
        internal static LogbookHistory Read(string path)
        {
            string extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".lhx2")
                return new LogbookHistory(path, ReadLogHx(path));
            if (extension != ".adi" && extension != ".adif")
                throw new InvalidDataException("Выберите файл журнала LogHX (.lhx2) или экспорт ADIF (.adi, .adif).");
            if (!File.Exists(path))
                throw new FileNotFoundException("Файл журнала не найден.", path);
            return new LogbookHistory(path, JtdxAdif.Contacts(path));
        }

        /// <summary>
        /// Band and mode are compared with exact ordinal equality, so callers must pass them in the
        /// stored case. A null mode accepts every mode. Duplicate calls collapse in a set that
        /// ignores case.
        /// </summary>
        internal HashSet<string> WorkedCalls(string band, string ownCall, string mode = null)
        {
            return new HashSet<string>(Records
                .Where(q => q.BelongsTo(ownCall) && q.Band == band && (mode == null || q.Mode == mode))
                .Select(q => q.Call), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Calls for which countries.Find returns null are dropped. Several calls in one country
        /// give a single prefix.
        /// </summary>
        internal HashSet<string> WorkedDxcc(DxccCountries countries, string band, string ownCall, string mode)
        {
            return new HashSet<string>(WorkedCalls(band, ownCall, mode)
                .Select(countries.Find)
                .Where(country => country != null)
                .Select(country => country.Prefix), StringComparer.OrdinalIgnoreCase);
        }

        // Копия базы LogHX читается встроенным в пакет средством чтения в отдельном процессе; временные файлы удаляются.
        private static List<LogbookQso> ReadLogHx(string path)
        {
            // A fresh GUID-named folder for each read keeps concurrent reads from sharing the
            // snapshot or the helper file.
            string temp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AutoCQ-logbook-" + Guid.NewGuid().ToString("N"));
            string snapshot = System.IO.Path.Combine(temp, "snapshot.mdb");
            string reader = System.IO.Path.Combine(temp, "LogHxReader.exe");
            Directory.CreateDirectory(temp);
            try
            {
                CopyLogHx(path, snapshot);
                // The helper is written out with CreateNew, which would fail if the file already
                // existed; the new folder means it does not.
                using (var input = typeof(LogbookHistory).Assembly.GetManifestResourceStream("LogHxReader.exe"))
                {
                    if (input == null) throw new InvalidDataException("В файлах AutoCQ отсутствует средство чтения LogHX.");
                    using (var output = new FileStream(reader, FileMode.CreateNew, FileAccess.Write))
                        input.CopyTo(output);
                }
                var info = new ProcessStartInfo(reader) { CreateNoWindow = true, UseShellExecute = false,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                // The helper receives the snapshot path and a table name through environment
                // variables. The table name is the logbook file name without its extension.
                info.EnvironmentVariables["AUTOCQ_LOGBOOK_SNAPSHOT"] = snapshot;
                info.EnvironmentVariables["AUTOCQ_LOGBOOK_TABLE"] = System.IO.Path.GetFileNameWithoutExtension(path);
                using (Process process = Process.Start(info))
                {
                    // Both pipes are drained asynchronously before waiting, so the child cannot
                    // block on a full output or error buffer.
                    Task<string> output = process.StandardOutput.ReadToEndAsync();
                    Task<string> error = process.StandardError.ReadToEndAsync();
                    // After 30 seconds the helper is killed and awaited before the throw, so the
                    // finally block can delete its files.
                    if (!process.WaitForExit(30000))
                    {
                        if (!process.HasExited) process.Kill();
                        process.WaitForExit();
                        throw new IOException("LogHX не успел открыть журнал.");
                    }
                    // A nonzero exit turns the helper's standard error text into the exception
                    // message.
                    if (process.ExitCode != 0) throw new InvalidDataException(error.Result.Trim());
                    return ReadLogHxRows(output.Result);
                }
            }
            finally
            {
                File.Delete(snapshot);
                // The .ldb companion file that may appear beside the snapshot is removed too.
                File.Delete(System.IO.Path.ChangeExtension(snapshot, ".ldb"));
                File.Delete(reader);
                Directory.Delete(temp);
            }
        }

        /// <summary>
        /// Makes up to three attempts. Each one compares the source's length and last write time
        /// before and after the copy and accepts it only when both are unchanged. Between attempts
        /// it waits 100 ms. The share flags let another program keep writing to the logbook during
        /// the copy.
        /// </summary>
        private static void CopyLogHx(string path, string snapshot)
        {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                var before = new FileInfo(path);
                if (!before.Exists) throw new FileNotFoundException("Файл журнала LogHX не найден.", path);
                using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                using (var output = new FileStream(snapshot, FileMode.Create, FileAccess.Write))
                    input.CopyTo(output);
                var after = new FileInfo(path);
                if (before.Length == after.Length && before.LastWriteTimeUtc == after.LastWriteTimeUtc) return;
                System.Threading.Thread.Sleep(100);
            }
            throw new IOException("LogHX обновляет журнал. Повторите чтение через несколько секунд.");
        }

        /// <summary>
        /// Each line must have exactly eight tab-separated fields: call, band, mode, station, start
        /// date, start time, end date and end time. One malformed line fails the whole read. Empty
        /// text yields an empty list.
        /// </summary>
        internal static List<LogbookQso> ReadLogHxRows(string text)
        {
            var rows = new List<LogbookQso>();
            using (var reader = new StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] part = line.Split('\t');
                    if (part.Length != 8) throw new InvalidDataException("Не удалось прочитать записи LogHX.");
                    string call = Callsign.Parse(part[0]);
                    // A call that Callsign.Parse rejects, or a blank band, skips the row rather
                    // than failing the read.
                    if (call == null || string.IsNullOrWhiteSpace(part[1])) continue;
                    rows.Add(new LogbookQso {
                        Call = call,
                        Band = part[1].Trim().ToLowerInvariant(),
                        Mode = part[2].Trim().ToUpperInvariant(),
                        Station = Callsign.Clean(part[3]),
                        StartedUtc = LogbookQso.ReadUtc(part[4], part[5]),
                        EndedUtc = LogbookQso.ReadUtc(part[6].Length == 0 ? part[4] : part[6], part[7])
                    });
                }
            }
            return rows;
        }

        /// <summary>
        /// Has no path and no records.
        /// </summary>
        internal static readonly LogbookHistory Empty = new LogbookHistory(null, new List<LogbookQso>());
    }
}

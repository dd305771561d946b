using System;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Text;

namespace JtdxAutoCq
{
    /// <summary>
    /// LogHxReader.exe, embedded in AutoCQ: prints the QSOs of one LogHX table for
    /// LogbookHistory.ReadLogHxRows, one line a QSO with 8 tab-separated fields. LogHX's own
    /// column names are not known here, so the ADIF field names are used.
    /// </summary>
    internal static class LogHxReader
    {
        private static int Main()
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            try
            {
                string snapshot = Environment.GetEnvironmentVariable("AUTOCQ_LOGBOOK_SNAPSHOT");
                string table = Environment.GetEnvironmentVariable("AUTOCQ_LOGBOOK_TABLE");
                if (string.IsNullOrEmpty(snapshot) || string.IsNullOrEmpty(table)) throw new InvalidOperationException("Не указан журнал LogHX.");
                var connection = new OleDbConnectionStringBuilder { Provider = "Microsoft.Jet.OLEDB.4.0", DataSource = snapshot };
                connection["Mode"] = "Read";
                using (var database = new OleDbConnection(connection.ConnectionString))
                // The table name is an identifier, not a value, so it is quoted rather than passed
                // as a parameter.
                using (var command = new OleDbCommand("SELECT CALL, BAND, MODE, STATION_CALLSIGN, QSO_DATE, TIME_ON, QSO_DATE_OFF, TIME_OFF FROM [" + table + "]", database))
                {
                    database.Open();
                    using (OleDbDataReader rows = command.ExecuteReader())
                        while (rows.Read())
                            output.Write(string.Join("\t", Field(rows[0], null), Field(rows[1], null), Field(rows[2], null), Field(rows[3], null),
                                Field(rows[4], "yyyyMMdd"), Field(rows[5], "HHmmss"), Field(rows[6], "yyyyMMdd"), Field(rows[7], "HHmmss")) + "\n");
                }
                output.Flush();
                return 0;
            }
            catch (Exception error)
            {
                // AutoCQ reads both streams as UTF-8, whatever the console's code page.
                using (var message = new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)))
                    message.WriteLine("Не удалось прочитать журнал LogHX: " + error.Message);
                return 1;
            }
        }

        /// <summary>
        /// Date and time columns are written as yyyyMMdd and HHmmss. Tabs and line breaks in text
        /// would split a row, so they become spaces.
        /// </summary>
        private static string Field(object value, string format)
        {
            if (value is DateTime && format != null) return ((DateTime)value).ToString(format, CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
        }
    }
}

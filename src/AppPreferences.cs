using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Runtime.Serialization.Json;

namespace JtdxAutoCq
{
    /// <summary>
    /// Persisted settings. Empty strings mean a value is not chosen yet.
    /// </summary>
    public sealed class AppPreferences
    {
        public bool AutomaticUpdates = true;
        /// <summary>
        /// The default value means no check has been recorded.
        /// </summary>
        public DateTime LastUpdateCheckUtc;
        public string JtdxPath = "";
        public string NotifiedVersion = "";
        public string LogbookPath = "";
        public OperatingSession LastSession;
        public List<OperatorProfile> Profiles = new List<OperatorProfile>();
    }

    /// <summary>
    /// Keeps preferences.xml in the state folder. A null directory (demo) keeps them in memory only.
    /// </summary>
    public sealed class AppPreferencesStore
    {
        readonly string file;
        public AppPreferencesStore(string directory) { file = directory == null ? null : Path.Combine(directory, "preferences.xml"); }
        /// <summary>
        /// A missing file, or no folder at all, gives defaults.
        /// </summary>
        public AppPreferences Load()
        {
            if (file == null || !File.Exists(file)) return new AppPreferences();
            using (FileStream input = File.OpenRead(file))
                return (AppPreferences)new XmlSerializer(typeof(AppPreferences)).Deserialize(input);
        }
        public void Save(AppPreferences preferences)
        {
            if (file == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // As operator.xml: a temp file first, so a failed write leaves the saved file intact.
            string temp = file + ".tmp";
            using (StreamWriter output = new StreamWriter(temp, false, new UTF8Encoding(false)))
                new XmlSerializer(typeof(AppPreferences)).Serialize(output, preferences);
            if (File.Exists(file)) File.Replace(temp, file, null); else File.Move(temp, file);
        }
    }
}

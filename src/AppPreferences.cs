using System;
using System.Collections.Generic;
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
}

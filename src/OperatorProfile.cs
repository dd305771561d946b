using System.Xml.Serialization;

namespace JtdxAutoCq
{
    // Набор настроек AutoCQ, сохранённый под названием.
    public sealed class OperatorProfile
    {
        public string Name;
        /// <summary>
        /// This starts with default options, so a new profile never has null Options.
        /// </summary>
        public AutoCqOptions Options = new AutoCqOptions();
    }
}

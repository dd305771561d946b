using System;
using System.Xml.Serialization;

namespace JtdxAutoCq
{
    // Контакт сеанса: время записи в журнал JTDX, подтверждения или отсутствия финала.
    public sealed class SessionContact
    {
        public string Call;
        public DateTime? LoggedUtc, ConfirmedUtc, MissingUtc;
        /// <summary>
        /// The logged time comes first, then confirmation, then missing final. It is null when none
        /// is set.
        /// </summary>
        public DateTime? TimeUtc { get { return LoggedUtc ?? ConfirmedUtc ?? MissingUtc; } }
    }
}

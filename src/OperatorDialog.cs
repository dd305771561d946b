/*
 * Holds the WinForms dialogs the operator opens around AutoCQ. Each one builds its controls at
 * fixed coordinates through OperatorDialog's helpers. The profile dialog edits the caller's
 * profile list in place. The DXCC dialog lists countries that are not yet worked, targeted or
 * excluded on a band. The source dialog returns a logbook path. The summary dialog cross-checks
 * session contacts against a LogbookHistory once the caller supplies one through Fill. Callers
 * read results from properties such as Chosen, SelectedPrefixes or ChosenFile after a DialogResult
 * of OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace JtdxAutoCq
{
    /// <summary>
    /// Base for every dialog here. It is a fixed-size, centred window with a large heading at the
    /// top, and the derived classes place their controls below it.
    /// </summary>
    internal class OperatorDialog : Form
    {
        internal OperatorDialog(string title, int width, int height)
        {
            Text = title + " — AutoCQ · ZENVERA"; ClientSize = new Size(width, height);
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi; Font = new Font("Segoe UI", 10f); BackColor = Color.FromArgb(238, 243, 248);
            ForeColor = Color.FromArgb(21, 38, 58); MinimizeBox = MaximizeBox = false; BrandUi.ApplyIcon(this);
            // The heading spans the client width less a 20-pixel margin on each side.
            var heading = LabelAt(title, 20, 14, width - 40, 37); heading.Font = new Font("Segoe UI Semibold", 17f);
        }
        protected Label LabelAt(string value, int x, int y, int width, int height)
        { var item = new Label { Text = value }; Place(item, x, y, width, height); return item; }
        /// <summary>
        /// All buttons are 35 pixels high. The primary one gets flat teal styling, and a click
        /// simply runs the given action.
        /// </summary>
        protected Button ButtonAt(string text, int x, int y, int width, Action action, bool primary = false)
        {
            var button = new Button { Text = text };
            if (primary) { button.FlatStyle = FlatStyle.Flat; button.BackColor = Color.FromArgb(0, 100, 91); button.ForeColor = Color.White; }
            button.Click += delegate { action(); }; Place(button, x, y, width, 35); return button;
        }
        /// <summary>
        /// Every helper goes through Place, so any control it receives is both positioned and added
        /// to the form.
        /// </summary>
        protected void Place(Control control, int x, int y, int width, int height)
        { control.SetBounds(x, y, width, height); Controls.Add(control); }
    }
    // Профиль применяется только после подтверждения формы; сам диалог никогда не меняет активные значения.
    internal sealed class ProfilesDialog : OperatorDialog
    {
        /// <summary>
        /// Set only by ApplyProfile, as a copy of the chosen profile's options.
        /// </summary>
        internal AutoCqOptions Chosen { get; private set; }
        /// <summary>
        /// True once the list has been saved to or removed from. The caller's list itself has
        /// already been changed by then.
        /// </summary>
        internal bool Changed { get; private set; }
        private readonly ListBox profiles = new ListBox();
        private readonly TextBox name = new TextBox { MaxLength = 48 };
        private readonly Label details; private readonly Button save, remove, apply;
        /// <summary>
        /// The saved list belongs to the caller and is changed directly. The current options are
        /// only ever copied. When canApply is false, the Apply button stays disabled.
        /// </summary>
        private readonly List<OperatorProfile> saved; private readonly AutoCqOptions current; private readonly bool canApply;
        internal ProfilesDialog(List<OperatorProfile> saved, AutoCqOptions current, bool canApply)
            : base("Профили настроек", 648, 420)
        {
            this.saved = saved; this.current = current; this.canApply = canApply;
            LabelAt("Сохраните настройки AutoCQ под своим названием.", 23, 58, 603, 27);
            Place(profiles, 23, 93, 285, 192);
            details = LabelAt("", 325, 95, 292, 148);
            LabelAt("Название профиля", 23, 294, 283, 24);
            Place(name, 23, 320, 285, 27);
            save = ButtonAt("Сохранить текущие", 325, 315, 294, SaveProfile);
            remove = ButtonAt("Удалить профиль", 23, 366, 168, RemoveProfile);
            ButtonAt("Закрыть", 325, 366, 121, Close);
            apply = ButtonAt("Применить", 460, 366, 159, ApplyProfile, true);
            // Picking a profile copies its name into the text box. That in turn makes Named find
            // it and turns the save button into an update.
            profiles.SelectedIndexChanged += delegate { if (Selected != null) name.Text = Selected.Name; RefreshStatus(); };
            name.TextChanged += delegate { RefreshStatus(); };
            // Starts with the first profile selected, or with no selection when the list is empty.
            RefreshList(saved.FirstOrDefault());
        }
        /// <summary>
        /// List box positions match saved because RefreshList fills the list box from saved in the
        /// same order.
        /// </summary>
        private OperatorProfile Selected { get { return profiles.SelectedIndex < 0 ? null : saved[profiles.SelectedIndex]; } }
        /// <summary>
        /// Matches the trimmed text box content against profile names, ignoring case. A match means
        /// saving overwrites that profile rather than adding a new one.
        /// </summary>
        private OperatorProfile Named { get { return saved.FirstOrDefault(item => string.Equals(item.Name, name.Text.Trim(), StringComparison.OrdinalIgnoreCase)); } }
        private void RefreshList(OperatorProfile select)
        {
            profiles.Items.Clear(); profiles.Items.AddRange(saved.Select<OperatorProfile, object>(profile => profile.Name).ToArray());
            // A profile that is not in saved gives IndexOf -1, which clears the selection.
            profiles.SelectedIndex = select == null ? -1 : saved.IndexOf(select);
            RefreshStatus();
        }
        private void RefreshStatus()
        {
            var profile = Selected;
            details.Text = profile == null ? "Выберите сохранённый профиль." : (profile.Options.MonitorEnabled ? "Мониторинг" : "Автоматический CQ") + " · " + profile.Options.RunMinutes + " мин" + Environment.NewLine + "Ожидание 73 · " + profile.Options.Wait73Periods + Environment.NewLine + "Вызовов без ответа · " + profile.Options.CallAttempts + Environment.NewLine + "Цели DXCC · " + profile.Options.MonitorDxcc.Length;
            if (!canApply) details.Text += Environment.NewLine + Environment.NewLine + "Применить профиль можно после остановки автомата.";
            // Saving needs a nonblank name, removing needs a selection, and applying needs both a
            // selection and canApply.
            save.Enabled = name.Text.Trim().Length > 0; save.Text = Named == null ? "Сохранить текущие" : "Обновить текущими"; remove.Enabled = profile != null; apply.Enabled = canApply && profile != null;
        }
        private void SaveProfile()
        {
            var profile = Named;
            if (profile == null) { profile = new OperatorProfile { Name = name.Text.Trim() }; saved.Add(profile); }
            // The options are copied, so later edits to the live options do not alter the stored
            // profile.
            profile.Options = current.Copy(); Changed = true; RefreshList(profile);
        }
        private void RemoveProfile()
        {
            var profile = Selected; if (profile == null) return;
            // The selection is cleared before the profile leaves saved, so the selection handler
            // sees no index into the shrinking list.
            profiles.SelectedIndex = -1; saved.Remove(profile); name.Clear(); Changed = true; RefreshList(null);
        }
        /// <summary>
        /// Setting DialogResult closes the modal dialog with OK, and the caller then reads Chosen.
        /// </summary>
        private void ApplyProfile() { if (canApply && Selected != null) { Chosen = Selected.Options.Copy(); DialogResult = DialogResult.OK; } }
    }
    // Окно выбирает новые DXCC-цели по выбранному диапазону и основному журналу и предлагает только страны,
    // которых ещё нет в связях, в целях и в исключениях.
    internal sealed class DxccTargetsDialog : OperatorDialog
    {
        /// <summary>
        /// Returned sorted, whatever order the checks were made in.
        /// </summary>
        internal string[] SelectedPrefixes { get { return chosen.OrderBy(value => value).ToArray(); } }
        private readonly ListBox band = new ListBox { IntegralHeight = false, AccessibleName = "Диапазон" };
        private readonly TextBox search = new TextBox();
        private readonly CheckedListBox countries = new CheckedListBox { CheckOnClick = true };
        private readonly Label count;
        private readonly DxccCountries table;
        private readonly LogbookHistory history;
        private readonly AutoCqOptions options;
        private readonly string own;
        private readonly Button add;
        /// <summary>
        /// Keeps checks across search filtering, because items hidden by the filter stay here.
        /// Changing the band empties it.
        /// </summary>
        private readonly HashSet<string> chosen = new HashSet<string>();
        /// <summary>
        /// Rebuild sets this flag so that re-adding items with their check marks leaves chosen
        /// untouched.
        /// </summary>
        private bool filtering;

        internal DxccTargetsDialog(DxccCountries table, LogbookHistory history, AutoCqOptions options, string own, string initialBand, string source)
            : base("Подбор целей DXCC", 690, 538)
        {
            this.table = table; this.history = history; this.options = options; this.own = own;
            LabelAt("Журнал · " + source, 23, 56, 641, 26);
            LabelAt("Диапазон", 23, 90, 127, 22); LabelAt("Поиск по стране или префиксу", 166, 90, 498, 22);
            band.Items.AddRange(JtdxAdif.BandNames.Cast<object>().ToArray());
            // Falls back to 20m when the requested band is not among JtdxAdif.BandNames.
            band.SelectedItem = JtdxAdif.BandNames.Contains(initialBand) ? initialBand : "20m";
            Place(band, 23, 115, 126, 327); Place(search, 166, 115, 500, 28); Place(countries, 166, 157, 500, 285);
            count = LabelAt("", 23, 452, 641, 22);
            ButtonAt("Закрыть", 339, 482, 135, Close);
            add = ButtonAt("Добавить в цели", 487, 482, 179, delegate { DialogResult = DialogResult.OK; }, true);
            band.SelectedIndexChanged += delegate { chosen.Clear(); Rebuild(); };
            search.TextChanged += delegate { Rebuild(); };
            countries.ItemCheck += delegate(object sender, ItemCheckEventArgs e)
            {
                // Ignores check changes that Rebuild itself makes while it refills the list.
                if (filtering) return;
                string prefix = ((CountryItem)countries.Items[e.Index]).Country.Prefix;
                if (e.NewValue == CheckState.Checked) chosen.Add(prefix); else chosen.Remove(prefix);
                add.Enabled = chosen.Count > 0;
            };
            Rebuild();
        }

        /// <summary>
        /// Checks the first visible country. Because filtering is false here, the handler adds it
        /// to chosen and enables the add button.
        /// </summary>
        internal void SelectDemoCountry() { if (countries.Items.Count > 0) countries.SetItemChecked(0, true); }
        private void Rebuild()
        {
            filtering = true; countries.BeginUpdate();
            try
            {
                // Passing a null mode counts contacts in every mode on the selected band.
                var worked = history.WorkedDxcc(table, (string)band.SelectedItem, own, null);
                // A country is offered only if it is not yet worked, not excluded and not already
                // a monitor target. Entries that share a prefix keep only the first one, and the
                // result is sorted by name.
                var available = table.Countries.Where(country =>
                        !worked.Contains(country.Prefix) &&
                        !options.ExcludedDxcc.Contains(country.Prefix) &&
                        !options.MonitorDxcc.Contains(country.Prefix))
                    .GroupBy(country => country.Prefix).Select(group => group.First()).OrderBy(country => country.Name).ToArray();
                countries.Items.Clear();
                string term = search.Text.Trim();
                // An empty search term matches every country, because IndexOf of an empty string
                // returns 0.
                Func<DxccCountry, bool> visible = country => country.Name.IndexOf(term, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    country.Prefix.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (var country in available.Where(visible))
                    countries.Items.Add(new CountryItem(country), chosen.Contains(country.Prefix));
                // The available count is taken before the search filter, so it can exceed the
                // number of visible items.
                count.Text = "Доступно для добавления · " + available.Length + "   |   Связи уже есть · " + worked.Count;
                add.Enabled = chosen.Count > 0;
            }
            finally { countries.EndUpdate(); filtering = false; }
        }

        private sealed class CountryItem
        {
            internal readonly DxccCountry Country;
            internal CountryItem(DxccCountry country) { Country = country; }
            /// <summary>
            /// The list box shows each country as its name followed by its prefix.
            /// </summary>
            public override string ToString() { return Country.Name + " · " + Country.Prefix; }
        }
    }
    // Выбор основного журнала; пустое значение означает автоматический выбор.
    internal sealed class LogbookSourceDialog : OperatorDialog
    {
        internal string ChosenFile { get; private set; }
        private readonly Label source; private readonly string automatic;
        internal LogbookSourceDialog(string configured, string automatic, string automaticName)
            : base("Основной журнал", 620, 274)
        {
            // A null configured path becomes an empty string, which means automatic selection.
            this.automatic = automaticName + " · " + Path.GetFileName(automatic); ChosenFile = configured ?? "";
            LabelAt("AutoCQ сверяет историю с этим журналом. Можно открыть LogHX (.lhx2) или экспорт ADIF.", 23, 59, 573, 50);
            source = LabelAt("", 23, 119, 573, 46);
            ButtonAt("Выбрать файл", 23, 177, 167, Browse);
            // Clearing the choice returns to automatic selection; Save must still be pressed to
            // report it.
            ButtonAt("Автоматический выбор", 200, 177, 228, delegate { ChosenFile = ""; RefreshSource(); });
            ButtonAt("Сохранить", 441, 222, 155, delegate { DialogResult = DialogResult.OK; }, true);
            RefreshSource();
        }
        private void RefreshSource()
        { source.Text = ChosenFile.Length == 0 ? "Сейчас по умолчанию · " + automatic : "Выбрано · " + ChosenFile; }
        private void Browse()
        {
            using (var dialog = new OpenFileDialog { Title = "Выберите основной журнал",
                Filter = "Журналы LogHX и ADIF|*.lhx2;*.adi;*.adif|Базы LogHX|*.lhx2|Экспорт ADIF|*.adi;*.adif", CheckFileExists = true })
            {
                // Cancelling the file picker keeps the previous choice.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                ChosenFile = dialog.FileName; RefreshSource();
            }
        }
    }
    internal sealed class StationDecisionDialog : OperatorDialog
    {
        internal StationDecisionDialog(string call, DxccCountry country, string reason, CqStation station)
            : base("Почему станция пропущена?", 610, 278)
        {
            LabelAt(call + (country == null ? "" : " · " + country.Name), 23, 57, 561, 33).Font = new Font("Segoe UI Semibold", 13f);
            // The decoded message line and the time heard, in local time, appear only when a
            // station with a decode was passed.
            if (station != null && station.Decode != null) LabelAt(station.Decode.Message + "   ·   " + station.HeardUtc.ToLocalTime().ToString("HH:mm:ss"), 23, 96, 560, 31);
            LabelAt(reason, 23, 140, 560, 63);
            ButtonAt("Закрыть", 449, 224, 136, Close);
        }
    }
    // Итоги сеанса: контакты из журнала JTDX сверяются с основным журналом.
    internal sealed class SessionSummaryDialog : OperatorDialog
    {
        private readonly OperatingSession session;
        private readonly ListView contacts = new ListView { View = View.Details, FullRowSelect = true, GridLines = true };
        private readonly Label check;
        internal SessionSummaryDialog(OperatingSession session) : base("Итоги сеанса", 746, 509)
        {
            this.session = session;
            DateTime started = session.StartedUtc.ToLocalTime();
            string range = started.ToString("dd.MM.yyyy HH:mm:ss") + (session.StoppedUtc == null ? " · сеанс продолжается" : " – " + session.StoppedUtc.Value.ToLocalTime().ToString("HH:mm:ss"));
            LabelAt(range + " · " + (session.Band ?? "—") + " · " + session.Mode + " · " + (session.Monitoring ? "Мониторинг" : "Автоматический CQ"), 23, 57, 700, 27);
            // Each counter looks at one timestamp only, so a contact that has several timestamps
            // set is counted in several of these totals.
            LabelAt("В журнале JTDX · " + session.Contacts.Count(row => row.LoggedUtc != null) + "     Подтверждено · " + session.Contacts.Count(row => row.ConfirmedUtc != null) + "     Без финала · " + session.Contacts.Count(row => row.MissingUtc != null), 23, 89, 700, 25);
            LabelAt(session.StopReason ?? "Автомат продолжает работу.", 23, 119, 699, 43);
            check = LabelAt("Сверяю с основным журналом…", 23, 164, 700, 29);
            contacts.Columns.Add("Позывной", 133); contacts.Columns.Add("Время", 91); contacts.Columns.Add("Заключительный обмен", 175); contacts.Columns.Add("В JTDX", 91); contacts.Columns.Add("В основном журнале", 193);
            Place(contacts, 23, 205, 701, 237);
            ButtonAt("Закрыть", 588, 457, 136, Close);
            // The first fill runs with no logbook, so the last column shows dashes and the label
            // keeps its "checking" text until the caller calls Fill again.
            Fill(null, null, null);
        }
        /// <summary>
        /// The caller passes either a loaded history or the failure from loading it. If both are
        /// null, the status label is left as it was. Rows are rebuilt every time, and matching is
        /// delegated to session.FindIn.
        /// </summary>
        internal void Fill(LogbookHistory history = null, string source = null, Exception failure = null)
        {
            var matches = history == null ? null : session.FindIn(history);
            if (matches != null) check.Text = "Журнал · " + source + "   |   Найдено · " + matches.Count + " из " + session.Contacts.Count;
            else if (failure != null) check.Text = "Сверка недоступна. " + failure.Message;
            contacts.BeginUpdate();
            try {
                contacts.Items.Clear();
                foreach (var row in session.Contacts)
                {
                    var item = new ListViewItem(row.Call);
                    // TimeUtc prefers the logged time, then the confirmed time, then the missing
                    // time, so the column shows whichever was recorded first in that order.
                    item.SubItems.Add(row.TimeUtc == null ? "—" : row.TimeUtc.Value.ToLocalTime().ToString("HH:mm:ss"));
                    // Confirmation takes precedence over a missing final exchange, and a row with
                    // neither is shown as pending.
                    item.SubItems.Add(row.ConfirmedUtc != null ? "Подтверждён" : row.MissingUtc != null ? "Без финала" : "В ожидании");
                    item.SubItems.Add(row.LoggedUtc != null ? "Есть" : "—");
                    item.SubItems.Add(matches == null ? "—" : matches.Contains(row) ? "Найдена" : "Нет в снимке");
                    contacts.Items.Add(item);
                }
            } finally { contacts.EndUpdate(); }
        }
    }
}

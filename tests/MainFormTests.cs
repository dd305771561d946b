/*
 * Each test opens MainForm, in demo mode or against a loopback link, acts on its buttons, lists
 * and dialogs, and checks the labels, the engine behind the form and the files it writes. JTDX is
 * played in three ways: a fake running process, a seeded JTDX.ini profile, or datagrams sent from
 * a local UdpClient to the form's listening port. Private fields and methods are reached by name,
 * so renaming one such as bridge, waitingView or PrepareConnection breaks these tests. Dispose
 * runs after every test because xUnit disposes each test's instance, so no window carries over
 * into the next test.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Xml.Linq;
using Xunit;

namespace JtdxAutoCq
{
    public class MainFormTests : IDisposable
    {
        public void Dispose() { Ui.CloseAll(); }

        /// <summary>
        /// The header is found by content: it either shows a frequency in МГц or reads «JTDX не
        /// подключён», so the lookup works before and after JTDX is heard.
        /// </summary>
        private static string Header(MainForm form) { return Ui.Find<Label>(form, l => l.Text.Contains("МГц") || l.Text == "JTDX не подключён").Text; }
        /// <summary>
        /// The journal is taken to be the multiline read-only text box.
        /// </summary>
        private static string Journal(MainForm form) { return Ui.Find<TextBox>(form, t => t.Multiline && t.ReadOnly).Text; }
        private static ListView Queue(MainForm form) { return (ListView)Ui.Get(form, "waitingView"); }
        /// <summary>
        /// Each row keeps its call in Tag, so calls are read from there rather than from the row
        /// text.
        /// </summary>
        private static string[] Calls(ListView view) { return view.Items.Cast<ListViewItem>().Select(i => (string)i.Tag).ToArray(); }

        [Fact] // Job 4: «1. Подготовить» refuses while JTDX runs, sends another jtdx.exe to SetupDialog, and Prepare writes JTDX.ini.
        public void PrepareRefusesWhileJtdxRunsAndWritesTheProfile()
        {
            string home = Ui.NewHome(), ini = Jtdx.Profile(home);
            MainForm form = Ui.Show(false);
            bool setup = false;
            Ui.WhenShown(f => f is SetupDialog, f => { setup = true; Ui.Click(f, "Отмена"); });
            Ui.Click(form, "1. Подготовить");
            Assert.True(setup);
            // While a process looks like JTDX, PrepareConnection throws with the «JTDX уже
            // запущен.» message.
            using (var jtdx = new Jtdx.FakeProcess())
            {
                var refused = Assert.Throws<InvalidOperationException>(() => Ui.Call(form, "PrepareConnection"));
                Assert.StartsWith("JTDX уже запущен.", refused.Message);
                jtdx.Dispose();
            }
            form.Close();

            // CallAttempts 3 comes out as SeqAnswerCQCounterValue 3, but Wait73Periods 8 is
            // expected as SeqSentRR7373CounterValue 5, so that value is derived, not copied;
            // Prepare also turns SingleShotQSO off and points JTDX at port 2247.
            new SettingsManager().Prepare(new AutoCqOptions { CallAttempts = 3, Wait73Periods = 8 });
            string[] prepared = File.ReadAllLines(ini);
            Assert.Contains("UDPServerPort=2247", prepared);
            Assert.Contains("SeqAnswerCQCounterValue=3", prepared);
            Assert.Contains("SeqSentRR7373CounterValue=5", prepared);
            Assert.Contains("SingleShotQSO=false", prepared);
            string backup = Directory.GetFiles(Path.Combine(home, "JtdxAutoCQ"), "JTDX-before-*.ini").Single();
            Assert.Contains("UDPServerPort=2237", File.ReadAllLines(backup));
            form = Ui.Show(false);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 2237), ((UdpBridge)Ui.Get(form, "bridge")).Upstream);
            form.Close();

            // A saved logger host with no IPv4 address leaves no upstream, and the window still opens.
            ini = Jtdx.Profile(Ui.NewHome());
            File.WriteAllText(ini, File.ReadAllText(ini).Replace("UDPServer=127.0.0.1", "UDPServer=::1"));
            new SettingsManager().Prepare();
            form = Ui.Show(false);
            Assert.Null(((UdpBridge)Ui.Get(form, "bridge")).Upstream);
        }

        [Fact] // Job 5: «Восстановить прежние настройки JTDX» brings back the logger's endpoint.
        public void RestoreButtonBringsBackTheSavedSettings()
        {
            string ini = Jtdx.Profile(Ui.NewHome());
            new SettingsManager().Prepare();
            MainForm form = Ui.Show(false);
            // Restoring puts port 2237 and a CQdirection of « dx » back, and the open window's
            // bridge loses its Upstream without a restart.
            Ui.Click(form, "Восстановить прежние настройки JTDX");
            Assert.Contains("UDPServerPort=2237", File.ReadAllLines(ini));
            Assert.Equal(" dx ", new IniFile(ini).Get("Configuration", "CQdirection", null));
            Assert.Null(((UdpBridge)Ui.Get(form, "bridge")).Upstream);
        }

        [Fact] // Job 6: the header, the left-window list and the queue follow JTDX's datagrams; a replay is requested.
        public void JtdxDatagramsFillTheHeaderAndLists()
        {
            Ui.NewHome();
            MainForm form = Ui.Show(false);
            using (var jtdx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // A plain socket sends to SettingsManager.ListenPort a heartbeat, a status with DX
                // W9XYZ and two decodes of the last finished period.
                var autocq = new IPEndPoint(IPAddress.Loopback, SettingsManager.ListenPort);
                DateTime heard = Jtdx.LastPeriod(DateTime.UtcNow);
                foreach (byte[] data in new[] { Jtdx.Heartbeat(), Jtdx.Status("W9XYZ", true), Jtdx.Decode("CQ JA1XYZ PM95", heard), Jtdx.Decode("K1ABC W2ABC FN20", heard) })
                    jtdx.Send(data, data.Length, autocq);
                Ui.Pump(() => jtdx.Available > 0);
                IPEndPoint from = null;
                // The first datagram the form sends back must be a Replay request, type 7.
                Assert.Equal(7u, QtPacket.Parse(jtdx.Receive(ref from)).Type);
                // Replayed CQs fill the left-window list; new ones are left to JTDX's own choice.
                byte[] replay = Jtdx.Decode("CQ JA1XYZ PM95", heard, false);
                jtdx.Send(replay, replay.Length, autocq);
                // The replayed CQ fills the left-window list, and the decode addressed to K1ABC
                // puts W2ABC in the caller queue.
                Ui.Pump(() => Queue(form).Items.Count > 0 && ((ListView)Ui.Get(form, "cqView")).Items.Count > 0);
                Assert.Equal("14.074000 МГц    FT8    TX 00/30    ·    TX разрешён (самостоятельно)    ·    DX W9XYZ", Header(form));
                Assert.Equal(new[] { "JA1XYZ" }, Calls((ListView)Ui.Get(form, "cqView")));
                Assert.Equal(new[] { "W2ABC" }, Calls(Queue(form)));
            }
        }

        [Fact] // Job 7: «2. Включить автомат» starts the engine in demo; in normal mode it needs a confirmed JTDX link.
        public void StartArmsTheEngineOnlyWithALink()
        {
            MainForm demo = Ui.Show(true);
            Ui.Click(demo, "2. Включить автомат");
            Assert.True(Ui.Engine(demo).Armed);
            // The default run time is 60 minutes, so in the first minute the remaining time reads
            // 00:59.
            Assert.StartsWith("Осталось 00:59", ((Label)Ui.Get(demo, "sessionInfo")).Text);
            demo.Close();

            Ui.NewHome();
            MainForm normal = Ui.Show(false);
            // The normal window has heard no datagram, so StartRadioSession throws and the engine
            // stays disarmed.
            var refused = Assert.Throws<InvalidOperationException>(() => Ui.Call(normal, "StartRadioSession"));
            Assert.StartsWith("Нет подтверждённого подключения к JTDX.", refused.Message);
            Assert.False(Ui.Engine(normal).Armed);
        }

        [Fact] // Job 8: a CQ session logs its QSO, waits for 73 and answers the callers in the queue.
        public void DemoSessionLogsQsosAndAnswersTheQueue()
        {
            MainForm form = Ui.Show(true);
            Ui.Click(form, "2. Включить автомат");
            // The test waits for the journal to show a queue answer, then checks the earlier lines
            // the demo must have written on the way.
            Ui.Pump(() => Journal(form).Contains("Отвечаю из очереди"), 30000);
            // W2ABC is in the demo logbook for 20 m FT8, so the unworked W3ABC is answered first.
            Assert.Contains("QSO в журнале: W1AW. Ожидаю заключительное 73.", Journal(form));
            Assert.Contains("Получено заключительное 73 от W1AW.", Journal(form));
            Assert.Contains("Отвечаю из очереди: W3ABC.", Journal(form));
            Assert.StartsWith("QSO в журнале  1    ·    73 получено  1", ((Label)Ui.Get(form, "counts")).Text);
        }

        [Fact] // Job 10: «СТОП — Halt TX», on the window and in the tray menu, stops the engine.
        public void StopButtonAndTrayItemHaltTheEngine()
        {
            MainForm form = Ui.Show(true);
            AutoCqEngine engine = Ui.Engine(form);
            Ui.Click(form, "2. Включить автомат");
            // The window button and the tray item with the same caption are tried separately, with
            // a restart between, so each is shown to disarm the engine by itself.
            Ui.Click(form, "СТОП — Halt TX");
            Assert.False(engine.Armed);
            Assert.Equal("Остановлено оператором.", ((Label)Ui.Get(form, "status")).Text);
            Ui.Click(form, "2. Включить автомат");
            Assert.True(engine.Armed);
            ((NotifyIcon)Ui.Get(form, "tray")).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "СТОП — Halt TX").PerformClick();
            Assert.False(engine.Armed);
        }

        [Fact] // Job 11: Добавить, Изменить, Выше, Ниже, Повторить, Удалить and the Delete key edit the caller queue.
        public void QueueButtonsEditTheQueue()
        {
            MainForm form = Ui.Show(true);
            ListView queue = Queue(form);
            TextBox entry = (TextBox)Ui.Get(form, "callEntry");
            Action<string> select = call =>
            {
                // Selection waits until the view lists exactly the engine's rows in order, so it
                // is not made on rows the view has not caught up with.
                Ui.Pump(() => Calls(queue).SequenceEqual(Ui.Engine(form).Waiting.Rows.Select(r => r.Call)));
                foreach (ListViewItem item in queue.Items) item.Selected = (string)item.Tag == call;
            };
            // The lowercase w7abc is stored as W7ABC; after both adds the order is W7ABC, W8ABC.
            foreach (string call in new[] { "w7abc", "W8ABC" }) { entry.Text = call; Ui.Click(form, "Добавить"); }
            Ui.Pump(() => queue.Items.Count == 2);
            select("W8ABC"); Ui.Click(form, "Выше");
            Assert.Equal(new[] { "W8ABC", "W7ABC" }, Ui.Engine(form).Waiting.Rows.Select(r => r.Call));
            select("W8ABC"); Ui.Click(form, "Ниже");
            // Ниже puts W8ABC back second, and Изменить replaces the selected W7ABC with the
            // entry's W9ABC, giving W9ABC, W8ABC.
            select("W7ABC"); entry.Text = "W9ABC"; Ui.Click(form, "Изменить");
            // W8ABC is paused directly in the engine so that Повторить has a paused row to clear;
            // afterwards its PauseReason is null.
            Ui.Engine(form).Waiting.Pause("W8ABC", CallerQueue.NoAnswer, DateTime.UtcNow);
            Ui.Pump(() => Calls(queue).SequenceEqual(new[] { "W9ABC", "W8ABC" }));
            select("W8ABC"); Ui.Click(form, "Повторить");
            Assert.Null(Ui.Engine(form).Waiting.Find("W8ABC").PauseReason);
            select("W9ABC"); Ui.Click(form, "Удалить");
            Ui.Pump(() => queue.Items.Count == 1);
            select("W8ABC");
            // OnKeyDown is protected, so the Delete key is delivered through reflection; it
            // removes the last row, W8ABC.
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(queue, new object[] { new KeyEventArgs(Keys.Delete) });
            Assert.Empty(Ui.Engine(form).Waiting.Rows);
        }

        [Fact] // Job 12: «Позвать выбранную», «Снять отметку попытки» and «Почему пропущена?» on the left-window list.
        public void LeftWindowButtonsCallClearAndExplain()
        {
            MainForm form = Ui.Show(true);
            var cqs = (ListView)Ui.Get(form, "cqView");
            ((TabControl)Ui.Get(form, "lists")).SelectedIndex = 1;
            Ui.Pump(() => cqs.Items.Count == 3);
            cqs.Items.Cast<ListViewItem>().Single(i => i.Text == "W5ABC").Selected = true;
            // Calling W5ABC makes it JTDX's DX and stamps a next-try time; clearing the mark
            // resets NextTryUtc to DateTime.MinValue.
            Ui.Click(form, "Позвать выбранную");
            Assert.Equal("W5ABC", Ui.Engine(form).Status.DxCall);
            Assert.NotEqual(DateTime.MinValue, Ui.Engine(form).Cqs.Find("W5ABC").NextTryUtc);
            Ui.Click(form, "Снять отметку попытки");
            Assert.Equal(DateTime.MinValue, Ui.Engine(form).Cqs.Find("W5ABC").NextTryUtc);
            string reason = null;
            Ui.WhenShown(f => f is StationDecisionDialog, f => { reason = Ui.Find<Label>(f, l => l.Text.EndsWith("JTDX.")).Text; f.Close(); });
            // W5ABC is now DX, so the explanation given is that JTDX already has it selected.
            Ui.Click(form, "Почему пропущена?");
            Assert.Equal("Эта станция уже выбрана в JTDX.", reason);
        }

        [Fact] // Job 13: the options and the queue are saved to operator.xml and come back at the next start.
        public void OptionsAndQueueSurviveARestart()
        {
            string home = Ui.NewHome();
            MainForm form = Ui.Show(false);
            // The run-time box is found by its AccessibleName; 45 minutes, search off and the
            // queued W7ABC are in operator.xml once the form closes, and the next window reads
            // them back.
            Ui.Find<NumericUpDown>(form, n => n.AccessibleName == "Время автомата, мин").Value = 45;
            Ui.Find<CheckBox>(form, c => c.Text == "Поиск станций CQ").Checked = false;
            Ui.Engine(form).AddQueuedCall("W7ABC", DateTime.UtcNow);
            form.Close();
            Assert.True(File.Exists(Path.Combine(home, "JtdxAutoCQ", "operator.xml")));
            form = Ui.Show(false);
            Assert.Equal(45, Ui.Find<NumericUpDown>(form, n => n.AccessibleName == "Время автомата, мин").Value);
            Assert.False(Ui.Engine(form).Options.SearchEnabled);
            Assert.Equal("W7ABC", Ui.Engine(form).Waiting.Rows.Single().Call);
        }

        [Fact] // Job 14: «Исключения DXCC» chooses countries from cty.dat and the list then refuses them.
        public void ExclusionsDialogExcludesTheCheckedCountry()
        {
            MainForm form = Ui.Show(true);
            Ui.WhenShown(f => f.Text == "Исключения DXCC", f =>
            {
                // Typing «Яп» filters the country list so that its first item is Japan; checking
                // it and saving stores the prefix JA.
                Ui.Find<TextBox>(f).Text = "Яп";
                Ui.Find<CheckedListBox>(f).SetItemChecked(0, true);
                Ui.Click(f, "Сохранить");
            });
            Ui.Click(form, "Исключения DXCC");
            Assert.Equal(new[] { "JA" }, Ui.Engine(form).Options.ExcludedDxcc);
            // CanCall then refuses JA1XYZ but not W2ABC, and the button caption shows one
            // exclusion.
            Assert.False(Ui.Engine(form).CanCall("JA1XYZ"));
            Assert.True(Ui.Engine(form).CanCall("W2ABC"));
            Assert.Equal("Исключения DXCC  ·  1", Ui.Find<Button>(form, b => b.Text.StartsWith("Исключения")).Text);
        }

        [Fact] // Job 15: «Цели мониторинга» takes DXCC, exact calls and masks.
        public void MonitorTargetsDialogSavesCallsAndMasks()
        {
            MainForm form = Ui.Show(true);
            Ui.WhenShown(f => f.Text == "Цели мониторинга", f =>
            {
                // Calls are split on commas and uppercased, and the mask JA** is saved as JA*.
                Ui.Find<TextBox>(f, t => t.AccessibleName == "Точные позывные").Text = "w2abc, K1XYZ";
                Ui.Find<TextBox>(f, t => t.AccessibleName == "Маски позывных").Text = "JA**";
                Ui.Click(f, "Сохранить");
            });
            Ui.Click(form, "Цели мониторинга");
            Assert.Equal(new[] { "W2ABC", "K1XYZ" }, Ui.Engine(form).Options.MonitorCalls);
            Assert.Equal(new[] { "JA*" }, Ui.Engine(form).Options.MonitorMasks);
            // DoEvents lets pending UI work run before the caption is read; the count 3 is two
            // calls plus one mask.
            Application.DoEvents();
            Assert.Equal("Цели мониторинга  ·  3", Ui.Find<Button>(form, b => b.Text.StartsWith("Цели")).Text);
        }

        [Fact] // Job 16: «Основной журнал» goes back to automatic choice and saves it.
        public void LogbookSourceDialogSavesTheChoice()
        {
            string home = Ui.NewHome();
            MainForm form = Ui.Show(false);
            var preferences = (AppPreferences)Ui.Get(form, "preferences");
            // A manual path is set first so the dialog shows it; «Автоматический выбор» clears it
            // to an empty string, both in memory and in the store reloaded from disk.
            preferences.LogbookPath = "/tmp/old.adi";
            string shown = null;
            Ui.WhenShown(f => f is LogbookSourceDialog, f =>
            {
                shown = Ui.Find<Label>(f, l => l.Text.StartsWith("Выбрано")).Text;
                Ui.Click(f, "Автоматический выбор");
                Ui.Click(f, "Сохранить");
            });
            Ui.Call(form, "ChooseLogbook");
            Assert.Equal("Выбрано · /tmp/old.adi", shown);
            Assert.Equal("", preferences.LogbookPath);
            Assert.Equal("", new AppPreferencesStore(Path.Combine(home, "JtdxAutoCQ")).Load().LogbookPath);
        }

        [Fact] // Job 17: «Профили настроек» saves the current options and applies another profile.
        public void ProfilesDialogSavesAndApplies()
        {
            MainForm form = Ui.Show(true);
            var preferences = (AppPreferences)Ui.Get(form, "preferences");
            // The list starts with «Ночь» at 40 minutes; saving «Вечер» captures the current 60
            // minutes, and applying index 0 brings 40 into both the engine and the run-time box.
            preferences.Profiles.Add(new OperatorProfile { Name = "Ночь", Options = new AutoCqOptions { RunMinutes = 40 } });
            Ui.WhenShown(f => f is ProfilesDialog, f =>
            {
                Ui.Find<TextBox>(f).Text = "Вечер";
                Ui.Click(f, "Сохранить текущие");
                Ui.Find<ListBox>(f).SelectedIndex = 0;
                Ui.Click(f, "Применить");
            });
            Ui.Call(form, "ShowProfiles");
            Assert.Equal(new[] { "Ночь", "Вечер" }, preferences.Profiles.Select(p => p.Name));
            Assert.Equal(60, preferences.Profiles[1].Options.RunMinutes);
            Assert.Equal(40, Ui.Engine(form).Options.RunMinutes);
            Assert.Equal(40, Ui.Find<NumericUpDown>(form, n => n.AccessibleName == "Время автомата, мин").Value);
        }

        [Fact] // Job 18: «Подбор целей DXCC» offers only countries not worked on the band and adds the checked ones.
        public void DxccTargetsDialogAddsUnworkedCountries()
        {
            MainForm form = Ui.Show(true);
            string[] offered = null;
            // Countries already worked on the band in the demo logbook, such as США · K, are not
            // offered; checking Japan adds JA to MonitorDxcc.
            Ui.WhenShown(f => f is DxccTargetsDialog, f =>
            {
                var countries = Ui.Find<CheckedListBox>(f);
                offered = countries.Items.Cast<object>().Select(i => i.ToString()).ToArray();
                countries.SetItemChecked(Array.IndexOf(offered, "Япония · JA"), true);
                Ui.Click(f, "Добавить в цели");
            });
            Ui.Call(form, "ChooseDxccFromLogbook");
            Assert.DoesNotContain("США · K", offered);
            Assert.Equal(new[] { "JA" }, Ui.Engine(form).Options.MonitorDxcc);
        }

        [Fact] // Job 19: «Итоги сеанса» shows the session matched against the logbook.
        public void SessionSummaryShowsTheMatch()
        {
            MainForm form = Ui.Show(true);
            // Before any session ShowSessionSummary throws; after Start the dialog names the LogHX
            // journal with 0 of 0 found, and DoEvents in the handler lets the dialog fill its
            // labels before one is read.
            Assert.Throws<InvalidOperationException>(() => Ui.Call(form, "ShowSessionSummary"));
            Ui.Click(form, "2. Включить автомат");
            string check = null;
            Ui.WhenShown(f => f is SessionSummaryDialog, f => { Application.DoEvents(); check = Ui.Find<Label>(f, l => l.Text.StartsWith("Журнал")).Text; f.Close(); });
            Ui.Call(form, "ShowSessionSummary");
            Assert.Equal("Журнал · LogHX   |   Найдено · 0 из 0", check);
        }

        [Fact] // Job 24: runtime.log and status.xml are written to the state folder.
        public void DiagnosticsAreWritten()
        {
            string state = Path.Combine(Ui.NewHome(), "JtdxAutoCQ");
            MainForm form = Ui.Show(false);
            // status.xml appears with no action taken; with no JTDX it reports Connected False and
            // the default RunMinutes of 60, and runtime.log carries the first-step hint.
            Ui.Pump(() => File.Exists(Path.Combine(state, "status.xml")));
            XElement status = XElement.Load(Path.Combine(state, "status.xml"));
            Assert.Equal("False", status.Element("Connected").Value);
            Assert.Equal("60", status.Element("RunMinutes").Value);
            Assert.Contains("Нажмите «1. Подготовить», затем запустите JTDX.", File.ReadAllText(Path.Combine(state, "runtime.log")));
        }

        [Fact] // Job 25 (and the automatic restore of job 5): closing while a prepared JTDX runs hides to the tray until JTDX exits.
        public void ClosingWhileJtdxRunsWaitsForItToExit()
        {
            string ini = Jtdx.Profile(Ui.NewHome());
            new SettingsManager().Prepare();
            using (var jtdx = new Jtdx.FakeProcess())
            {
                MainForm form = Ui.Show(false);
                // hadProcess turns true once the form has seen the fake JTDX; only then does Close
                // hide the window instead of disposing it.
                Ui.Pump(() => (bool)Ui.Get(form, "hadProcess"));
                form.Close();
                Assert.False(form.IsDisposed);
                Assert.False(form.Visible);
                // When the fake process exits the form disposes itself, and the prepared JTDX.ini
                // is back at port 2237.
                jtdx.Dispose();
                Ui.Pump(() => form.IsDisposed);
                Assert.True(form.IsDisposed);
            }
            Assert.Contains("UDPServerPort=2237", File.ReadAllLines(ini));
        }
    }
}

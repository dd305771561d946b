/*
 * Runs the operator window that drives an AutoCqEngine against a live JTDX, or against a scripted
 * demo when `demo` is true. The constructor builds every control, loads saved options and queue,
 * and points the engine's request delegates at methods that turn them into QtPacket datagrams sent
 * through the UdpBridge. A 150 ms timer calls Tick, which polls the bridge (packets arrive in
 * HandlePacket), feeds log-tail lines to the engine, and requests replays of the visible CQ list.
 * Tick also resends native-selection state, saves dirty state, and refreshes the window and a
 * status.xml snapshot. The client endpoint, id, schema and lastSeen are shared by these paths, and
 * a client counts as connected only while its last packet is under 35 seconds old. The expected
 * order is Prepare while JTDX is closed, start JTDX, then Start, which reads logbook history in
 * the background before StartRadioSession checks the running program and its ini.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Net = System.Net;

namespace JtdxAutoCq {
    public sealed class MainForm : Form {
        private const string ModuleVersion = "0.9.16";
        /// <summary>
        /// Used only in demo mode when no path is passed; in real mode the constructor asks
        /// NativeInstaller.FindJtdx, seeded with the saved preference.
        /// </summary>
        public const string DefaultJtdxPath = @"C:\JTDX64\160-32A-rc10\bin\jtdx.exe";
        /// <summary>
        /// PrepareConnection and VerifyNativeQueueSupport compare the executable's file hash
        /// against this value; any other hash sends the user back through setup.
        /// </summary>
        private const string NativeQueueHash = JtdxPatcher.PreparedHash;
        private readonly AutoCqEngine engine = new AutoCqEngine();
        private readonly bool demo;
        private string jtdxPath;
        private readonly AppPreferences preferences;
        private readonly AppPreferencesStore preferenceStore;
        /// <summary>
        /// Shared by the automatic check and the Updates dialog, so both compare against the same
        /// CurrentVersion.
        /// </summary>
        private readonly UpdateClient updateClient = new UpdateClient(ModuleVersion, null);
        private readonly Button updatesButton = new Button();
        private readonly Button helpButton = new Button();
        private readonly Button reportButton = new Button();
        private readonly ToolTip updatesTip = new ToolTip();
        private BackgroundWorker automaticUpdateWorker;
        private BugReportDialog reportDialog;
        private AvailableUpdate availableUpdate;
        /// <summary>
        /// The first automatic update check is due 8 seconds after the window is built. Each
        /// started check moves this one day ahead, and turning automatic updates off sets it to
        /// DateTime.MaxValue so the check never becomes due.
        /// </summary>
        private DateTime nextAutomaticUpdate = DateTime.UtcNow.AddSeconds(8);
        private SettingsManager settings;
        private LogTail tail;
        private UdpBridge bridge;
        /// <summary>
        /// Endpoint of whichever client sent the last packet through the bridge. It is treated as
        /// connected only while lastSeen is less than 35 seconds old; that same test appears in
        /// ReportState, CallSelectedCq, StartRadioSession, Tick, UpdateUi and WriteDiagnostic.
        /// </summary>
        private Net.IPEndPoint client;
        private Net.IPEndPoint upstream;
        private string clientId;
        private string clientVersion;
        /// <summary>
        /// Taken from settings.Direction() at Prepare and at each real start, and passed into every
        /// TriggerCq packet.
        /// </summary>
        private string direction = "";
        private uint schema;
        private DateTime lastSeen;
        private DateTime demoNext;
        private DateTime nextSelectionPacket;
        private DateTime nextReplayRequest;
        /// <summary>
        /// selectionHeld, managedSession, listenAfter73 and repeatFinal73 hold the values last sent
        /// in a HoldNativeSelection packet. UpdateNativeSelection compares the engine's current
        /// wishes against them to decide whether another packet is needed, and a new client resets
        /// them all to false.
        /// </summary>
        private bool selectionHeld;
        private bool managedSession;
        /// <summary>
        /// Set when the visible CQ list may be stale: on the first status, when decoding ends, on a
        /// new decode, or on a type 3 packet. Tick turns it into one Replay request at most every
        /// 500 ms.
        /// </summary>
        private bool replayWanted;
        private bool listenAfter73;
        private bool repeatFinal73;
        /// <summary>
        /// Set to 130 ms after each replay request and handed to the engine as
        /// WaitForVisibleCqsUntil on every tick.
        /// </summary>
        private DateTime pendingReplayUntil;
        private int demoStep;
        /// <summary>
        /// Set when closing is deferred because JTDX is still running. Tick closes the form once
        /// the process has gone, and reopening the window from the tray clears it.
        /// </summary>
        private bool closeWhenDone;
        /// <summary>
        /// Becomes true only while JTDX runs with prepared settings (settings.Record not null). The
        /// cleanup in Tick then runs once, after that process disappears, and clears it again.
        /// </summary>
        private bool hadProcess;
        private string lastNotice = "";
        private DateTime nextDiagnosticWrite;
        private OperatorStateStore operatorStore;
        private DxccCountries dxcc;
        /// <summary>
        /// queueDirty means the saved operator state is behind the engine and is cleared by a
        /// successful SaveOperatorState. queueUiDirty means the queue list view is behind and is
        /// cleared by RefreshQueue.
        /// </summary>
        private bool queueDirty;
        private bool queueUiDirty = true;
        private bool refreshingQueue;
        private bool jtdxPresent;
        private bool demoSeeded;
        private DateTime nextOperatorSave;
        private string demoPeer = "W1AW";
        /// <summary>
        /// replayRequested marks the single Replay sent once the expected client version is known.
        /// nativeStatusSeen gates decodes: none reach the engine until the first status packet of a
        /// connection arrives.
        /// </summary>
        private bool replayRequested;
        private bool nativeStatusSeen;
        private bool cqUiDirty = true;
        /// <summary>
        /// nextCqRefresh and nextTimeoutRefresh make UpdateUi rebuild the CQ and pause lists at
        /// least once a second, even without changes, so freshness colours and countdowns advance.
        /// </summary>
        private DateTime nextCqRefresh;
        private DateTime nextTimeoutRefresh;

        private readonly Label heading = new Label();
        private readonly Label status = new Label();
        private readonly Label radio = new Label();
        private readonly Label counts = new Label();
        private readonly Panel header = new Panel();
        private readonly Panel optionsPanel = new Panel();
        private readonly Button open = new Button();
        private readonly Button start = new Button();
        private readonly Button stop = new Button();
        private readonly Button restore = new Button();
        private readonly TextBox journal = new TextBox();
        private readonly Timer timer = new Timer();
        private readonly NotifyIcon tray = new NotifyIcon();
        private readonly NumericUpDown waitPeriods = new NumericUpDown();
        private readonly NumericUpDown callAttempts = new NumericUpDown();
        private readonly ListView waitingView = new ListView();
        private readonly TextBox callEntry = new TextBox();
        private readonly NumericUpDown runMinutes = new NumericUpDown();
        private readonly NumericUpDown cqAttempts = new NumericUpDown();
        private readonly NumericUpDown switchMinutes = new NumericUpDown();
        private readonly NumericUpDown queueMinutes = new NumericUpDown();
        private readonly CheckBox searchEnabled = new CheckBox();
        private readonly CheckBox priorityAfter73 = new CheckBox();
        private readonly CheckBox monitor = new CheckBox();
        private readonly Button exclusions = new Button();
        private readonly Button priorities = new Button();
        private readonly Button monitorSetup = new Button();
        private readonly Label sessionInfo = new Label();
        private readonly Label listHint = new Label();
        private readonly Label optionsHint = new Label();
        private readonly TabControl lists = new TabControl();
        private readonly ListView cqView = new ListView();
        private readonly ListView timeoutView = new ListView();
        private readonly TabPage timeoutTab = new TabPage("Пауза мониторинга");
        private readonly Button callSelectedCq = new Button();
        private readonly Button retrySelectedCq = new Button();
        /// <summary>
        /// Holds the call entry box and the queue buttons; UpdateEditors shows them only while the
        /// queue tab (index 0) is selected.
        /// </summary>
        private readonly List<Control> waitEditors = new List<Control>();
        private readonly Button whyCq = new Button();
        /// <summary>
        /// History the engine's WorkedCalls delegates read. It stays empty until a start has
        /// finished loading a logbook, and it is replaced on every start.
        /// </summary>
        private LogbookHistory startupHistory = LogbookHistory.Empty;
        /// <summary>
        /// True while a start is reading the logbook in the background. It disables the Start
        /// button and the logbook and profile menu items so no second start or profile change can
        /// overlap it.
        /// </summary>
        private bool startingWithHistory;
        /// <summary>
        /// Suppresses ChangeOptions while ApplyOptions writes profile values into controls. Each
        /// write raises a change event that would otherwise copy a half-applied mix of old and new
        /// control values back into the options.
        /// </summary>
        private bool applyingProfile;
        private bool loadingTargets;
        /// <summary>
        /// Start token. Each StartAutomation takes the next number and HaltAutomation increments
        /// it, so logbook callbacks carrying an older number return without starting anything.
        /// </summary>
        private int historyStartRequest;
        private static readonly Color Navy = Color.FromArgb(17, 31, 53);
        private static readonly Color Ink = Color.FromArgb(21, 38, 58);
        private static readonly Color Slate = Color.FromArgb(79, 96, 112);
        private static readonly Color Teal = Color.FromArgb(0, 100, 91);
        private static readonly Color Amber = Color.FromArgb(250, 206, 129);
        private static readonly Color Mint = Color.FromArgb(112, 239, 212);
        private static readonly DateTime DemoStart = new DateTime(2026, 1, 15, 12, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Win32 calls used only by RunningExecutable to read the full image path of a process by
        /// id; the handle is always closed in its finally block.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, System.Text.StringBuilder name, ref int size);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// In real mode the saved options and waiting queue are loaded before any control exists,
        /// because AddNumber and the checkboxes take their initial values from engine.Options. Demo
        /// mode skips all disk state apart from preferences.
        /// </summary>
        public MainForm(bool demo, string jtdxPath = null) {
            this.demo = demo;
            if (!demo) {
                settings = new SettingsManager();
                operatorStore = new OperatorStateStore(settings.StateDirectory);
                OperatorState saved = operatorStore.Load();
                engine.Options = saved.Options;
                engine.Waiting.Load(saved.Stations);
                // A snapshot only; Tick rewrites jtdxPresent on every tick from
                // JtdxPatcher.IsRunning.
                jtdxPresent = JtdxPatcher.IsRunning();
            }
            preferenceStore = new AppPreferencesStore(demo ? null : settings.StateDirectory);
            preferences = preferenceStore.Load();
            // Path order: the argument if given, else the default in demo, else
            // NativeInstaller.FindJtdx with the saved preference. The result is made absolute, and
            // the next line throws unless the file name is jtdx.exe in any letter case.
            this.jtdxPath = Path.GetFullPath(jtdxPath ?? (demo ? DefaultJtdxPath : NativeInstaller.FindJtdx(preferences.JtdxPath)));
            if (!string.Equals(Path.GetFileName(this.jtdxPath), "jtdx.exe", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("Укажите путь к файлу jtdx.exe.");
            // These callbacks only raise flags. SaveOperatorState and UpdateUi act on them on the
            // next tick, so many engine changes inside one tick cause a single save and a single
            // list rebuild.
            engine.Waiting.Changed = delegate { queueDirty = true; queueUiDirty = true; };
            // Setting nextTimeoutRefresh to MinValue makes the next UpdateUi rebuild the pause tab
            // at once instead of waiting up to a second.
            engine.Cqs.Changed = delegate { cqUiDirty = true; nextTimeoutRefresh = DateTime.MinValue; };
            Text = "AutoCQ · ZENVERA " + ModuleVersion + " — JTDX" + (demo ? " [ДЕМО]" : "");
            BrandUi.ApplyIcon(this);
            AutoScaleMode=AutoScaleMode.Dpi;
            Font=new Font("Segoe UI",10F);
            ClientSize=new Size(960,739);
            MinimumSize=Size;
            StartPosition=FormStartPosition.CenterScreen;
            BackColor=Color.FromArgb(238,243,248);
            ForeColor=Ink;
            header.SetBounds(0,0,960,134);
            header.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            header.BackColor=Navy;
            Controls.Add(header);
            if (Icon!=null){
                var image=Icon.ToBitmap();var logo=new PictureBox{Image=image,SizeMode=PictureBoxSizeMode.Zoom};
                logo.SetBounds(22,14,48,48);
                header.Controls.Add(logo);
                // The logo bitmap belongs to this form and is disposed with it. Mono's PictureBox
                // forgets its Image when disposed, so the bitmap is kept here.
                Disposed+=delegate {image.Dispose(); };
            }
            heading.Text="AutoCQ";
            heading.Font=new Font("Segoe UI Semibold",22F);
            heading.ForeColor=Color.White;
            heading.SetBounds(76,17,155,41);
            header.Controls.Add(heading);
            var brandLink=new LinkLabel{Text="ZENVERA",Font=new Font("Consolas",14F,FontStyle.Bold),LinkColor=Mint,ActiveLinkColor=Color.White,VisitedLinkColor=Mint,LinkBehavior=LinkBehavior.HoverUnderline,BackColor=Color.FromArgb(35,54,78),BorderStyle=BorderStyle.FixedSingle,TextAlign=ContentAlignment.MiddleCenter,AccessibleName="О программе AutoCQ и авторе ZENVERA"};
            brandLink.SetBounds(238,24,153,33);
            header.Controls.Add(brandLink);
            brandLink.LinkClicked+=delegate {Guard(ShowAbout);};
            updatesTip.SetToolTip(brandLink,"О программе и авторе ZENVERA");
            updatesButton.Text="Обновления";
            updatesButton.SetBounds(426,23,196,33);
            updatesButton.Anchor=AnchorStyles.Top|AnchorStyles.Right;
            StyleButton(updatesButton,Color.FromArgb(35,54,78),Color.White,Color.FromArgb(78,103,129));
            header.Controls.Add(updatesButton);
            updatesButton.Click+=delegate {ShowUpdates();};
            updatesTip.IsBalloon=true;
            updatesTip.SetToolTip(updatesButton,"Проверить новую версию и обновить AutoCQ");
            sessionInfo.SetBounds(640,16,294,45);
            sessionInfo.Anchor=AnchorStyles.Top|AnchorStyles.Right;
            sessionInfo.TextAlign=ContentAlignment.MiddleRight;
            sessionInfo.Font=new Font("Consolas",13F,FontStyle.Bold);
            header.Controls.Add(sessionInfo);
            radio.SetBounds(26,68,908,26);
            radio.Font=new Font("Segoe UI Semibold",13F);
            header.Controls.Add(radio);
            counts.SetBounds(26,102,908,22);
            counts.ForeColor=Color.FromArgb(193,209,224);
            header.Controls.Add(counts);
            status.Text=demo?"Демонстрация без радио":"AutoCQ выключен. Ожидаю подключение JTDX.";
            status.SetBounds(26,142,908,43);
            status.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            status.BackColor=Color.White;
            status.Padding=new Padding(12,0,12,0);
            status.TextAlign=ContentAlignment.MiddleLeft;
            Controls.Add(status);
            optionsPanel.SetBounds(26,195,908,155);
            optionsPanel.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            optionsPanel.BackColor=Color.White;
            Controls.Add(optionsPanel);
            // AddNumber places a label and a 1-based spinner; for example run minutes accept 1 to
            // 1440 and call attempts 1 to 5. Changing any spinner goes through ChangeOptions and
            // saves state.
            AddNumber(runMinutes,"Время автомата, мин",14,9,193,1440,engine.Options.RunMinutes);
            AddNumber(switchMinutes,"Смена периода без ответа, мин",305,9,238,1440,engine.Options.SwitchPeriodMinutes);
            AddNumber(queueMinutes,"Хранить позывной в очереди, мин",605,9,231,1440,engine.Options.QueueMinutes);
            AddNumber(waitPeriods,"Ожидать 73, ответных периодов",14,42,222,20,engine.Options.Wait73Periods);
            AddNumber(callAttempts,"Вызовов без ответа",305,42,238,5,engine.Options.CallAttempts);
            AddNumber(cqAttempts,"CQ без ответа до поиска",605,42,231,20,engine.Options.CqAttemptsBeforeSearch);
            searchEnabled.SetBounds(14,75,225,25);
            searchEnabled.Text="Поиск станций CQ";
            searchEnabled.Checked=engine.Options.SearchEnabled;
            optionsPanel.Controls.Add(searchEnabled);
            searchEnabled.CheckedChanged+=delegate {ChangeOptions();};
            exclusions.SetBounds(305,73,222,29);
            StyleButton(exclusions,Color.White,Ink,Color.FromArgb(201,213,224));
            exclusions.Click+=delegate {Guard(delegate {EditCountries("Исключения DXCC",false);});};
            optionsPanel.Controls.Add(exclusions);
            priorities.SetBounds(605,73,222,29);
            StyleButton(priorities,Color.White,Ink,Color.FromArgb(201,213,224));
            priorities.Click+=delegate {Guard(delegate {EditCountries("Приоритетные DXCC",true);});};
            optionsPanel.Controls.Add(priorities);
            priorityAfter73.SetBounds(14,103,488,24);
            priorityAfter73.Text="Вызывать приоритетные DXCC после 73, RRR или RR73";
            priorityAfter73.Checked=engine.Options.PriorityAfter73;
            optionsPanel.Controls.Add(priorityAfter73);
            priorityAfter73.CheckedChanged += delegate { ChangeOptions(); cqUiDirty = true; };
            monitor.SetBounds(511,103,192,24);monitor.Text="Режим мониторинга";monitor.Checked=engine.Options.MonitorEnabled;
            // Turning monitoring off clears the engine's monitor timeouts before the new option is
            // saved, so the pause tab empties at once.
            monitor.CheckedChanged+=delegate { if(!monitor.Checked)engine.Cqs.ClearMonitorTimeouts();ChangeOptions();UpdateUi(); };
            monitorSetup.SetBounds(711,102,181,26);StyleButton(monitorSetup,Color.White,Ink,Color.FromArgb(201,213,224));
            monitorSetup.Click+=delegate {Guard(EditMonitorTargets);};
            optionsPanel.Controls.AddRange(new Control[]{monitor,monitorSetup});
            optionsHint.Font=new Font("Segoe UI",9F);
            optionsHint.ForeColor=Slate;
            optionsHint.SetBounds(14,128,880,21);
            optionsPanel.Controls.Add(optionsHint);
            open.Text="1. Подготовить";
            open.SetBounds(26,361,284,40);
            start.Text="2. Включить автомат";
            start.SetBounds(338,361,284,40);
            stop.Text="СТОП — Halt TX";
            stop.SetBounds(650,361,284,40);
            StyleButton(open, Color.White, Ink, Color.FromArgb(201,213,224));
            StyleButton(start, Teal, Color.White, Teal);
            StyleButton(stop, Color.FromArgb(254,232,231), Color.FromArgb(139,29,27), Color.FromArgb(221,160,155));
            Controls.AddRange(new Control[] {open,start,stop});
            lists.SetBounds(26,413,908,149);
            lists.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            // Tab order matters: index 0 is the queue, 1 the CQ list and 2 the monitoring pause
            // list. UpdateEditors, UpdateListHint and the buttons' visibility all test these
            // indexes.
            TabPage right=new TabPage("Очередь станций"), left=new TabPage("Станции из левого окна JTDX");
            lists.TabPages.Add(right);
            lists.TabPages.Add(left);
            lists.TabPages.Add(timeoutTab);
            Controls.Add(lists);
            lists.SelectedIndexChanged+=delegate {UpdateEditors();};
            lists.SelectedIndex=0;
            timeoutView.Dock=DockStyle.Fill;
            timeoutView.View=View.Details;
            timeoutView.FullRowSelect=true;
            timeoutView.GridLines=true;
            timeoutView.Columns.Add("Позывной",145);timeoutView.Columns.Add("Осталось",140);timeoutView.Columns.Add("Повтор после",175);timeoutView.Columns.Add("Причина",418);
            timeoutTab.Controls.Add(timeoutView);
            waitingView.Dock=DockStyle.Fill;
            waitingView.View=View.Details;
            waitingView.FullRowSelect=true;
            waitingView.HideSelection=false;
            waitingView.GridLines=true;
            waitingView.Columns.Add("№",38);
            waitingView.Columns.Add("Позывной",125);
            waitingView.Columns.Add("Состояние",230);
            waitingView.Columns.Add("SNR",58);
            waitingView.Columns.Add("RX, Гц",72);
            waitingView.Columns.Add("Принят",90);
            waitingView.Columns.Add("Диапазон / режим",245);
            // A single selected queue row copies its call into the entry box. The check on
            // refreshingQueue stops RefreshQueue's own reselection from overwriting what the user
            // is typing.
            waitingView.SelectedIndexChanged+=delegate{if(!refreshingQueue&&waitingView.SelectedItems.Count==1)callEntry.Text=(string)waitingView.SelectedItems[0].Tag;};
            // Delete removes every selected row through Guard, so pressing it with nothing
            // selected shows the selection message.
            waitingView.KeyDown+=delegate(object sender,KeyEventArgs e){if(e.KeyCode==Keys.Delete)Guard(RemoveSelected);};
            right.Controls.Add(waitingView);
            cqView.Dock=DockStyle.Fill;
            cqView.View=View.Details;
            cqView.FullRowSelect=true;
            cqView.HideSelection=false;
            cqView.GridLines=true;
            cqView.MultiSelect=false;
            cqView.Columns.Add("Позывной",110);cqView.Columns.Add("SNR",52);cqView.Columns.Add("RX, Гц",70);
            cqView.Columns.Add("Сообщение",290);cqView.Columns.Add("Время",85);cqView.Columns.Add("Состояние",235);
            cqView.DoubleClick+=delegate {Guard(CallSelectedCq);};
            left.Controls.Add(cqView);
            callEntry.SetBounds(26,572,157,28);callEntry.CharacterCasing=CharacterCasing.Upper;
            Controls.Add(callEntry);waitEditors.Add(callEntry);
            // Each QueueButton action runs inside Guard. Missing or multiple selections therefore
            // surface as a message box and a journal line instead of an unhandled exception.
            QueueButton("Добавить",190,88,delegate{engine.AddQueuedCall(callEntry.Text,DateTime.UtcNow);});
            QueueButton("Изменить",283,91,delegate{engine.RenameQueuedCall(SelectedCall(),callEntry.Text);});
            QueueButton("Удалить",379,88,RemoveSelected);
            QueueButton("Выше",472,75,delegate{engine.Waiting.Move(SelectedCall(),-1);});
            QueueButton("Ниже",552,75,delegate{engine.Waiting.Move(SelectedCall(),1);});
            // Retry works on every selected row, while Rename and Move go through SelectedCall and
            // need exactly one.
            QueueButton("Повторить",632,106,delegate{foreach(string call in SelectedCalls())engine.RetryQueuedCall(call);});
            callSelectedCq.Text="Позвать выбранную";
            callSelectedCq.SetBounds(26,571,205,30);
            callSelectedCq.Click+=delegate{Guard(CallSelectedCq);};Controls.Add(callSelectedCq);
            retrySelectedCq.Text="Снять отметку попытки";
            retrySelectedCq.SetBounds(240,571,220,30);
            // SelectedCqCall throws unless exactly one CQ row is selected, and Guard turns that
            // into the message shown to the user.
            retrySelectedCq.Click+=delegate{Guard(delegate{engine.Cqs.Retry(SelectedCqCall());});};Controls.Add(retrySelectedCq);
            InitializeOperatorTools();
            listHint.Font=new Font("Segoe UI",9F);listHint.ForeColor=Slate;listHint.SetBounds(26,607,908,21);Controls.Add(listHint);
            journal.Multiline = true;
            journal.ReadOnly = true;
            journal.ScrollBars = ScrollBars.Vertical;
            journal.SetBounds(26,630,908,54);
            journal.Anchor=AnchorStyles.Top|AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
            journal.BackColor = Color.White;
            journal.ForeColor = Ink;
            journal.Font = new Font("Segoe UI",9F);
            Controls.Add(journal);
            restore.Text = "Восстановить прежние настройки JTDX";
            restore.SetBounds(26,695,360,31);
            restore.Anchor=AnchorStyles.Bottom|AnchorStyles.Left;
            Controls.Add(restore);
            var link=BrandUi.Link("ZENVERA · zenvera.example","https://zenvera.example/");
            link.Font=new Font("Segoe UI Semibold",10F);
            link.SetBounds(405,691,154,24);
            link.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            Controls.Add(link);
            var modeNote=new Label{Text=demo?"ДЕМО без передачи":"",Font=new Font("Segoe UI",8F)};
            modeNote.SetBounds(405,716,154,18);
            modeNote.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            modeNote.ForeColor=Slate;
            Controls.Add(modeNote);
            reportButton.Text="Сообщить об ошибке";
            reportButton.SetBounds(566,695,170,31);
            reportButton.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            StyleButton(reportButton,Color.White,Ink,Color.FromArgb(201,213,224));
            Controls.Add(reportButton);
            reportButton.Click+=delegate{Guard(ShowBugReport);};
            helpButton.Text="Как пользоваться";
            helpButton.SetBounds(744,695,190,31);
            helpButton.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            StyleButton(helpButton,Color.White,Ink,Color.FromArgb(201,213,224));
            Controls.Add(helpButton);
            helpButton.Click+=delegate{Guard(OpenGuide);};

            // The engine never touches the network itself; it calls these delegates. In demo mode
            // the same methods script fake radio status instead of sending packets.
            engine.Notice = Log;
            engine.RequestCq = SendCq;
            engine.RequestHalt = SendHalt;
            engine.RequestReply = SendReply;
            // Replies to stations that called the operator go out as the queued variant
            // (ReplyToCaller); replies to CQs seen in the left window use ReplyToVisibleCq.
            engine.RequestCallerReply = delegate(DecodedMessage decode) { SendReply(decode, true); };
            engine.RequestDirectCall = SendDirectCall;
            engine.UseNativeSelection = !demo;
            // Both country checks depend on the cty.dat table having been loaded; see
            // CanCallCountry for how an unloaded table changes the answer.
            engine.CanCall=CanCallCountry;
            engine.IsPriorityCall=IsPriorityCountry;
            // Returns null both when the table is not loaded yet and when the call matches no
            // country.
            engine.DxccForCall=delegate(string call) {DxccCountry country=dxcc==null?null:dxcc.Find(call);return country==null?null:country.Prefix;};
            // Both WorkedCalls delegates read startupHistory at call time, so a later start that
            // loads a different logbook is seen without rewiring them.
            engine.WorkedCallsOnBand=delegate(string band,string call){return startupHistory.WorkedCalls(band,call,null);};
            engine.WorkedCallsOnBandMode=delegate(string band,string mode,string call){return startupHistory.WorkedCalls(band,call,mode);};
            engine.SessionFinished=SaveSessionSummary;
            open.Click += delegate { Guard(PrepareConnection); };
            start.Click += delegate { Guard(StartAutomation); };
            stop.Click += delegate { HaltAutomation(); };
            restore.Click += delegate { Guard(Restore); };
            FormClosing += ClosingForm;
            tray.Icon = Icon ?? SystemIcons.Application;
            tray.Text = "AutoCQ · ZENVERA";
            tray.DoubleClick += delegate { closeWhenDone = false; Show(); WindowState = FormWindowState.Normal; Activate(); };
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add("Открыть", null, delegate { closeWhenDone = false; Show(); Activate(); });
            menu.Items.Add("О программе · ZENVERA", null, delegate { Guard(ShowAbout); });
            menu.Items.Add("Сообщить об ошибке", null, delegate { Guard(ShowBugReport); });
            menu.Items.Add("СТОП — Halt TX", null, delegate { HaltAutomation(); });
            tray.ContextMenuStrip = menu;

            if (demo) {
                SetDemoStatus(false,false,"");
                open.Enabled = restore.Enabled = false;
                SeedDemoCqs();
            } else {
                // The country table is loaded eagerly only if the saved options already use
                // exclusions or priorities. A missing or unreadable file is only logged; while
                // exclusions exist, CanCallCountry then refuses every call.
                if (engine.Options.ExcludedDxcc.Length > 0 || engine.HasPriorityCountries) {
                    try { CountryTable(); } catch (IOException ex) { Log(ex.Message); } catch (UnauthorizedAccessException ex) { Log(ex.Message); }
                }
                tail = new LogTail(settings.Profile);
                // The bridge listens on SettingsManager.ListenPort. Its Received callback is
                // HandlePacket, which Tick drives by calling bridge.Poll.
                bridge = new UdpBridge(SettingsManager.ListenPort, "JTDX");
                bridge.Error = delegate(string message) { Log("Передача в журнал: " + message); };
                bridge.Received = HandlePacket;
                // A saved logger host that fails to resolve, or has no IPv4 address, is only logged
                // so the window still opens without an upstream.
                try { ConfigureUpstream(); } catch (Net.Sockets.SocketException ex) { Log("Передача в журнал: " + ex.Message); } catch (InvalidOperationException ex) { Log("Передача в журнал: " + ex.Message); }
                Log("Нажмите «1. Подготовить», затем запустите JTDX. При работе с LogHX используйте его значок в журнале.");
            }
            // The 150 ms tick drives polling, the engine, saving and screen refresh; nothing else
            // advances the engine between packets.
            timer.Interval = 150;
            timer.Tick += Tick;
            UpdateEditors();
            UpdateUi();
            timer.Start();
            // This handler is added after Tick, so on every tick the update check runs after Tick.
            // CheckUpdatesAutomatically returns at once unless a check is actually due.
            timer.Tick+=delegate { CheckUpdatesAutomatically(); };
        }

        /// <summary>
        /// Modal About box; the caller wraps it in Guard.
        /// </summary>
        private void ShowAbout() { using (var dialog = new AboutDialog(ModuleVersion)) dialog.ShowDialog(this); }
        /// <summary>
        /// Uses the local guide under the application's docs folder when the file exists, otherwise
        /// the online guide. Either target is opened through the shell.
        /// </summary>
        private void OpenGuide() {
            string local=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"docs","user-guide.ru.html");
            string target=File.Exists(local)?local:"https://github.com/zenvera/jtdx-autocq/blob/main/USER-GUIDE.md";
            Process.Start(new ProcessStartInfo(target){UseShellExecute=true});
        }
        private void ShowBugReport() {
            // Only one bug report window exists at a time. A second request restores it from
            // minimized and brings it forward instead of creating another.
            if(reportDialog!=null&&!reportDialog.IsDisposed){if(reportDialog.WindowState==FormWindowState.Minimized)reportDialog.WindowState=FormWindowState.Normal;reportDialog.Activate();return;}
            DateTimeOffset now=DateTimeOffset.UtcNow;
            // The real dialog captures a state snapshot (ReportState) at the moment of opening
            // together with the state directory and profile paths. Demo mode uses the canned
            // CreateDemo report.
            reportDialog=demo?BugReportDialog.CreateDemo(ModuleVersion):new BugReportDialog(new BugReportCapture(now,ModuleVersion,clientVersion,ReportState(now.UtcDateTime),settings.StateDirectory,settings.Profile));
            // Clearing the field on close lets the next request build a fresh dialog with a new
            // snapshot.
            reportDialog.FormClosed+=delegate{reportDialog=null;};
            reportDialog.Show(this);
        }
        /// <summary>
        /// Builds the plain key/value state attached to a bug report. Numbers use the invariant
        /// culture, the queue contributes its first 80 rows as one "call reason" line each, and
        /// radio fields appear only when a status has been received.
        /// </summary>
        private Dictionary<string,string> ReportState(DateTime now){
            var o=engine.Options;
            var values=new Dictionary<string,string>{{"connected",(client!=null&&(now-lastSeen).TotalSeconds<35).ToString()},{"armed",engine.Armed.ToString()},{"monitoring",engine.Monitoring.ToString()},{"finishing",engine.Finishing.ToString()},{"awaiting73",engine.Awaiting73.ToString()},{"waitingCall",engine.WaitingCall??""},{"loggedQso",engine.LoggedCount.ToString(System.Globalization.CultureInfo.InvariantCulture)},{"wait73Periods",o.Wait73Periods.ToString(System.Globalization.CultureInfo.InvariantCulture)},{"callAttempts",o.CallAttempts.ToString(System.Globalization.CultureInfo.InvariantCulture)},{"runMinutes",o.RunMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)},{"queueMinutes",o.QueueMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)},{"cqAttemptsBeforeSearch",o.CqAttemptsBeforeSearch.ToString(System.Globalization.CultureInfo.InvariantCulture)},{"switchPeriodMinutes",o.SwitchPeriodMinutes.ToString(System.Globalization.CultureInfo.InvariantCulture)},{"searchEnabled",o.SearchEnabled.ToString()},{"priorityAfter73",o.PriorityAfter73.ToString()},{"excludedDxcc",string.Join(", ",o.ExcludedDxcc)},{"priorityDxcc",string.Join(", ",o.PriorityDxcc)},{"monitorDxcc",string.Join(", ",o.MonitorDxcc)},{"monitorCalls",string.Join(", ",o.MonitorCalls)},{"monitorMasks",string.Join(", ",o.MonitorMasks)},{"queue",string.Join("\n",engine.Waiting.Rows.Take(80).Select(delegate(WaitingStation row){return row.Call+" "+(row.PauseReason??"");}))}};
            if(engine.Status!=null){
                var s=engine.Status;
                values.Add("frequencyHz",s.Frequency.ToString(System.Globalization.CultureInfo.InvariantCulture));values.Add("mode",s.Mode??"");values.Add("dxCall",s.DxCall??"");values.Add("operatorCall",s.DeCall??"");
                values.Add("txFirst",s.TxFirst.ToString());values.Add("txEnabled",s.TxEnabled.ToString());values.Add("transmitting",s.Transmitting.ToString());values.Add("decoding",s.Decoding.ToString());
            }
            // Caps every value at 4096 characters. The keys are copied first because writing
            // through the indexer while enumerating Keys directly throws.
            foreach(string key in values.Keys.ToArray())if(values[key].Length>4096)values[key]=values[key].Substring(0,4096);
            return values;
        }

        private void ShowUpdates(){
            // Demo downloads go to a temporary folder so the real state directory is never
            // touched.
            string directory=demo?Path.Combine(Path.GetTempPath(),"AutoCQ-demo-updates"):settings.StateDirectory;
            // The callback handed to UpdateDialog stops the engine with a notice and closes this
            // form, which is the path an installation uses to shut the program down.
            using(var dialog=new UpdateDialog(updateClient,preferences,preferenceStore,directory,jtdxPath,demo,delegate{engine.Stop("Установка обновления. Автомат выключен.",true);Close();},availableUpdate))dialog.ShowDialog(this);
            // Re-reads the preference after the dialog: disabled means never check, and a newly
            // re-enabled preference schedules a check 3 seconds from now.
            if(!preferences.AutomaticUpdates)nextAutomaticUpdate=DateTime.MaxValue;
            else if(nextAutomaticUpdate==DateTime.MaxValue)nextAutomaticUpdate=DateTime.UtcNow.AddSeconds(3);
        }
        /// <summary>
        /// Returns unless a check is due and none is running. The next due time moves one day ahead
        /// before the worker starts, so a failing check is not retried on every tick.
        /// </summary>
        private void CheckUpdatesAutomatically(){
            if(demo||!preferences.AutomaticUpdates||IsDisposed||DateTime.UtcNow<nextAutomaticUpdate||(automaticUpdateWorker!=null&&automaticUpdateWorker.IsBusy))return;
            nextAutomaticUpdate=DateTime.UtcNow.AddDays(1);
            automaticUpdateWorker=new BackgroundWorker();
            // Check runs on a worker thread. The completion handler runs back on the UI thread,
            // where the button and preferences may safely be changed.
            automaticUpdateWorker.DoWork+=delegate(object sender,DoWorkEventArgs e){e.Result=updateClient.Check();};
            automaticUpdateWorker.RunWorkerCompleted+=delegate(object sender,RunWorkerCompletedEventArgs e){
                // The window may have been closed while the check ran; in that case nothing is
                // touched except disposing the worker.
                if(IsDisposed){automaticUpdateWorker.Dispose();return;}
                preferences.LastUpdateCheckUtc=DateTime.UtcNow;
                if(e.Error==null){
                    availableUpdate=(AvailableUpdate)e.Result;
                    // Only a version newer than the running one restyles the button. The balloon
                    // appears once per version because NotifiedVersion remembers the last version
                    // announced.
                    if(availableUpdate.Version>updateClient.CurrentVersion&&preferences.AutomaticUpdates){
                        updatesButton.Text="Обновить: "+availableUpdate.Version.ToString(3);
                        StyleButton(updatesButton,Mint,Navy,Mint);
                        if(preferences.NotifiedVersion!=availableUpdate.Version.ToString(3)){
                            preferences.NotifiedVersion=availableUpdate.Version.ToString(3);
                            updatesTip.Show("Доступна новая версия AutoCQ. Нажмите, чтобы посмотреть и установить.",updatesButton,0,updatesButton.Height,12000);
                        }
                    }
                }else{
                    DiagnosticEvent("Не удалось проверить обновления. Повторите проверку кнопкой «Обновления».");
                }
                // A failed preferences save is ignored here; LastUpdateCheckUtc and
                // NotifiedVersion stay in memory until a later save succeeds.
                try{preferenceStore.Save(preferences);}catch(IOException){}catch(UnauthorizedAccessException){}
                automaticUpdateWorker.Dispose();
            };
            automaticUpdateWorker.RunWorkerAsync();
        }

        /// <summary>
        /// The label takes the given width and the 59-pixel spinner is placed right after it on the
        /// same row. The minimum is always 1, so the engine never receives a zero for any of these
        /// counts or minutes.
        /// </summary>
        private void AddNumber(NumericUpDown input,string caption,int x,int y,int width,int maximum,int value) {
            var label = new Label{Text=caption,TextAlign=ContentAlignment.MiddleLeft};
            label.SetBounds(x,y,width,28);
            optionsPanel.Controls.Add(label);
            input.SetBounds(x+width,y+1,59,26);
            input.Minimum = 1;
            input.Maximum = maximum;
            input.Value = value;
            input.AccessibleName = caption;
            input.ValueChanged+=delegate {ChangeOptions();};
            optionsPanel.Controls.Add(input);
        }
        /// <summary>
        /// Flat style with UseVisualStyleBackColor off is needed for BackColor and the border
        /// colour to show.
        /// </summary>
        private static void StyleButton(Button button, Color background, Color foreground, Color border) {
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = background;
            button.ForeColor = foreground;
            button.FlatAppearance.BorderColor = border;
        }
        /// <summary>
        /// Loads cty.dat once and caches it. The profile's own copy wins; otherwise the copy is
        /// looked up beside the program, for example C:\X\bin\jtdx.exe leads to
        /// C:\X\share\jtdx\cty.dat. If neither exists it throws FileNotFoundException, an
        /// IOException that callers catch.
        /// </summary>
        private DxccCountries CountryTable() {
            if(dxcc!=null)return dxcc;
            if(demo)
                return dxcc = DemoCountryTable();
            string profileFile=demo?"":Path.Combine(settings.Profile,"cty.dat");
            string jtdxFile=Path.GetFullPath(Path.Combine(new string[]{Path.GetDirectoryName(jtdxPath),"..","share","jtdx","cty.dat"}));
            string file=File.Exists(profileFile)?profileFile:jtdxFile;
            if(!File.Exists(file))throw new FileNotFoundException("Не найден справочник cty.dat JTDX.");
            dxcc=DxccCountries.Load(file);return dxcc;
        }
        /// <summary>
        /// An empty exclusion list allows every call. With exclusions but no table loaded it
        /// refuses every call, and a call whose country cannot be found is allowed.
        /// </summary>
        private bool CanCallCountry(string call) {
            string[] excluded=engine.Options.ExcludedDxcc;
            if(excluded.Length==0)return true;
            if(dxcc==null)return false;
            DxccCountry country=dxcc.Find(call);
            return country==null||!Array.Exists(excluded,delegate (string prefix){return prefix==country.Prefix;});
        }
        /// <summary>
        /// Priority needs both a non-empty list and a loaded table; an unknown country is never a
        /// priority.
        /// </summary>
        private bool IsPriorityCountry(string call) {
            string[] priority=engine.Options.PriorityDxcc;
            if(priority.Length==0||dxcc==null)return false;
            DxccCountry country=dxcc.Find(call);
            return country!=null&&Array.Exists(priority,delegate (string prefix){return prefix==country.Prefix;});
        }
        /// <summary>
        /// A null result means the dialog was cancelled and nothing changes. Otherwise all three
        /// dirty flags are raised, because exclusion and priority both change the state text shown
        /// for queue and CQ rows.
        /// </summary>
        private void EditCountries(string title,bool editPriorities) {
            string[] checkedPrefixes=ChooseCountries(title,editPriorities?engine.Options.PriorityDxcc:engine.Options.ExcludedDxcc,this);
            if(checkedPrefixes==null)return;
            if(editPriorities)engine.Options.PriorityDxcc=checkedPrefixes;else engine.Options.ExcludedDxcc=checkedPrefixes;
            queueDirty=queueUiDirty=cqUiDirty=true;SaveOperatorState();UpdateUi();
        }
        /// <summary>
        /// Shows every country sorted by name with a search box. The checked prefixes live in a set
        /// outside the list, so checks survive refiltering. Returns the prefixes sorted, or null on
        /// cancel. The first call may throw if cty.dat cannot be found.
        /// </summary>
        private string[] ChooseCountries(string title,string[] prefixes,IWin32Window owner) {
            DxccCountry[] countries=CountryTable().Countries.OrderBy(delegate(DxccCountry country){return country.Name;}).ToArray();
            var checkedPrefixes=new HashSet<string>(prefixes);
            using(var dialog=new Form()){using(var search=new TextBox())using(var matches=new CheckedListBox()){
                dialog.Text=title;dialog.Icon=Icon;dialog.Font=Font;dialog.ClientSize=new Size(480,490);
                dialog.StartPosition=FormStartPosition.CenterParent;dialog.FormBorderStyle=FormBorderStyle.FixedDialog;
                dialog.MaximizeBox=dialog.MinimizeBox=false;
                var label=new Label{Text="Поиск по названию DXCC или основному префиксу",AutoSize=true};label.Location=new Point(14,14);
                search.SetBounds(14,39,452,27);search.AccessibleName=label.Text;
                matches.SetBounds(14,77,452,340);matches.CheckOnClick=true;matches.IntegralHeight=false;
                DxccCountry[] visible=new DxccCountry[0];
                bool loading=false;
                // A row matches when the query is inside the country name or begins its prefix,
                // both ignoring case; for example "ja" matches prefix JA and any name containing
                // "ja". An empty query shows all countries.
                Action filter=delegate{
                    string query=search.Text.Trim();
                    visible=countries.Where(delegate(DxccCountry country){
                        return country.Name.IndexOf(query,StringComparison.OrdinalIgnoreCase)>=0||country.Prefix.StartsWith(query,StringComparison.OrdinalIgnoreCase);
                    }).ToArray();
                    // While loading is set, ItemCheck events are ignored, so only user clicks
                    // change the set and rebuilding the list never does.
                    loading=true;matches.BeginUpdate();matches.Items.Clear();
                    foreach(DxccCountry country in visible)matches.Items.Add(country.Name+"  ·  "+country.Prefix,checkedPrefixes.Contains(country.Prefix));
                    matches.EndUpdate();loading=false;
                };
                matches.ItemCheck+=delegate(object sender,ItemCheckEventArgs args){
                    if(loading)return;
                    // The check event's index points into visible, the array built by the last
                    // filter, which keeps list rows and countries aligned.
                    if(args.NewValue==CheckState.Checked)checkedPrefixes.Add(visible[args.Index].Prefix);else checkedPrefixes.Remove(visible[args.Index].Prefix);
                };
                search.TextChanged+=delegate{filter();};
                var save=new Button{Text="Сохранить",DialogResult=DialogResult.OK};var cancel=new Button{Text="Отмена",DialogResult=DialogResult.Cancel};var clear=new Button{Text="Снять все"};
                save.SetBounds(248,439,105,33);cancel.SetBounds(361,439,105,33);clear.SetBounds(14,439,120,33);
                // Clearing empties the set and rebuilds the list so that every box shows
                // unchecked.
                clear.Click+=delegate{checkedPrefixes.Clear();filter();};
                StyleButton(save,Teal,Color.White,Teal);
                dialog.Controls.AddRange(new Control[]{label,search,matches,save,cancel,clear});dialog.AcceptButton=save;dialog.CancelButton=cancel;
                filter();
                if(dialog.ShowDialog(owner)!=DialogResult.OK)return null;
        }}
            return checkedPrefixes.OrderBy(delegate(string prefix){return prefix;}).ToArray();
        }
        /// <summary>
        /// Edits the countries, exact calls, masks and one-per-band rule used for monitoring.
        /// Country choices are kept in a local copy, and the options change only when Save parses
        /// both text boxes without error.
        /// </summary>
        private void EditMonitorTargets() {
            var options=engine.Options;string[] countries=options.MonitorDxcc;
            using(var dialog=new Form()){
                dialog.Text="Цели мониторинга";dialog.Icon=Icon;dialog.Font=Font;dialog.ClientSize=new Size(574,385);dialog.AutoScaleMode=AutoScaleMode.Dpi;
                dialog.StartPosition=FormStartPosition.CenterParent;dialog.FormBorderStyle=FormBorderStyle.FixedDialog;
                dialog.MaximizeBox=dialog.MinimizeBox=false;
                var intro=new Label{Text="AutoCQ вызывает цели по CQ, 73, RRR или RR73 из левого окна JTDX."};intro.SetBounds(16,15,542,24);
                var countryButton=new Button{Text="Выбрать DXCC"};countryButton.SetBounds(16,48,155,31);
                var selected=new Label{AutoEllipsis=true,TextAlign=ContentAlignment.MiddleLeft};selected.SetBounds(183,48,375,31);
                Action showCountries=delegate {selected.Text=countries.Length==0?"Страны не выбраны":string.Join(", ",countries);};
                // Picker errors, such as a missing cty.dat, are shown over this dialog instead of
                // closing it.
                countryButton.Click+=delegate{try{string[] chosen=ChooseCountries("Страны DXCC для мониторинга",countries,dialog);if(chosen!=null){countries=chosen;showCountries();}}catch(IOException ex){MessageBox.Show(dialog,ex.Message,dialog.Text);}catch(UnauthorizedAccessException ex){MessageBox.Show(dialog,ex.Message,dialog.Text);}};
                showCountries();
                var exactLabel=new Label{Text="Точные позывные через пробел, запятую или с новой строки"};exactLabel.SetBounds(16,88,542,23);
                var exactCalls=new TextBox{AccessibleName="Точные позывные",Multiline=true,ScrollBars=ScrollBars.Vertical,CharacterCasing=CharacterCasing.Upper,Text=string.Join(Environment.NewLine,options.MonitorCalls)};exactCalls.SetBounds(16,115,542,66);
                var maskLabel=new Label{Text="Маски  ·  * — любое число знаков, ? — один знак"};maskLabel.SetBounds(16,194,542,23);
                var masks=new TextBox{AccessibleName="Маски позывных",Multiline=true,ScrollBars=ScrollBars.Vertical,CharacterCasing=CharacterCasing.Upper,Text=string.Join(Environment.NewLine,options.MonitorMasks)};masks.SetBounds(16,221,542,66);
                var once=new CheckBox{Text="Одна связь на цель на диапазоне",Checked=options.MonitorOnePerBand};once.SetBounds(16,301,542,24);
                var save=new Button{Text="Сохранить"};var cancel=new Button{Text="Отмена",DialogResult=DialogResult.Cancel};save.SetBounds(332,340,110,32);cancel.SetBounds(448,340,110,32);
                // Calls and masks may be separated by spaces, tabs, line breaks, commas or
                // semicolons; empty pieces are dropped.
                char[] separators=new char[]{' ','\r','\n','\t',',',';'};
                StyleButton(save,Teal,Color.White,Teal);
                // If NormalizeCalls or NormalizeMasks throws InvalidOperationException, the
                // message is shown and DialogResult stays unset, so the dialog stays open and no
                // option has been changed yet.
                save.Click+=delegate{try{string[] calls=MonitorTargets.NormalizeCalls(exactCalls.Text.Split(separators,StringSplitOptions.RemoveEmptyEntries));string[] targetMasks=MonitorTargets.NormalizeMasks(masks.Text.Split(separators,StringSplitOptions.RemoveEmptyEntries));options.MonitorDxcc=countries;options.MonitorCalls=calls;options.MonitorMasks=targetMasks;options.MonitorOnePerBand=once.Checked;dialog.DialogResult=DialogResult.OK;}catch(InvalidOperationException ex){MessageBox.Show(dialog,ex.Message,dialog.Text);}};
                dialog.Controls.AddRange(new Control[]{intro,countryButton,selected,exactLabel,exactCalls,maskLabel,masks,once,save,cancel});dialog.AcceptButton=save;dialog.CancelButton=cancel;
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
            }
            // Only the saved state and the header are refreshed here; the CQ rows pick up the new
            // targets on their periodic rebuild.
            queueDirty=true;SaveOperatorState();UpdateUi();
        }
        /// <summary>
        /// Every queue button sits on the same row at y 571 and is registered in waitEditors so it
        /// hides with the queue tab.
        /// </summary>
        private void QueueButton(string text,int x,int width,Action action) {
            var button=new Button{Text=text};button.SetBounds(x,571,width,30);
            button.Click+=delegate{Guard(action);};
            Controls.Add(button);waitEditors.Add(button);
        }
        /// <summary>
        /// Queue editors show only on tab 0 and the CQ buttons only on tab 1; the pause tab shows
        /// neither.
        /// </summary>
        private void UpdateEditors() {
            bool cqPage=lists.SelectedIndex==1;
            foreach(Control control in waitEditors)control.Visible=lists.SelectedIndex==0;
            callSelectedCq.Visible=retrySelectedCq.Visible=whyCq.Visible=cqPage;
            UpdateListHint();
        }
        private void UpdateListHint() {
            // The hint is chosen in this order: pause tab, monitoring on the queue tab, monitoring
            // on any other tab, CQ tab, and finally the plain queue hint.
            listHint.Text=lists.SelectedIndex==2?"После пяти минут станцию снова можно вызвать по свежему сообщению. При остановке мониторинга список очищается.":engine.Monitoring&&lists.SelectedIndex==0?"Входящие вызовы принимаются вне фильтра мониторинга. После очереди программа вернётся к поиску целей.":engine.Monitoring?"Можно вручную позвать любую станцию: выберите её слева в JTDX или здесь и нажмите «Позвать выбранную».":lists.SelectedIndex==1?"Свежие CQ, 73, RRR и RR73 из левого окна JTDX. Двойной щелчок выбирает станцию.":"После ответов на ваш позывной AutoCQ вызывает добавленные вручную станции напрямую.";
        }
        /// <summary>
        /// The row Tag holds the call set by RefreshCqs; anything other than exactly one selected
        /// row throws.
        /// </summary>
        private string SelectedCqCall(){if(cqView.SelectedItems.Count!=1)throw new InvalidOperationException("Выберите станцию из левого окна JTDX.");return (string)cqView.SelectedItems[0].Tag;}
        /// <summary>
        /// The checks run in order: a fresh message, then no DXCC exclusion. While armed, the call
        /// is only handed to the engine as the next choice. Otherwise a manual call needs a live
        /// JTDX connection and no active QSO, records an attempt and sends a reply built from a
        /// copy of the heard message.
        /// </summary>
        private void CallSelectedCq(){
            string call=SelectedCqCall();CqStation row=engine.Cqs.Find(call);
            if(!engine.Cqs.Fresh(row,DateTime.UtcNow))throw new InvalidOperationException("В левом окне нет свежего сообщения от этой станции.");
            if(!CanCallCountry(call))throw new InvalidOperationException("Станция входит в исключения DXCC.");
            if(engine.Armed){engine.SelectCq(call,DateTime.UtcNow);return;}
            // Outside demo a manual call needs the expected client version and a packet within the
            // last 35 seconds.
            if(!demo&&(client==null||clientVersion!="2.2.160-32A-rc10"||(DateTime.UtcNow-lastSeen).TotalSeconds>35))throw new InvalidOperationException("Нет подключения к JTDX.");
            // An active QSO means a DX call is set while TX is enabled, and that blocks a second
            // manual call.
            if(engine.Status!=null&&!string.IsNullOrEmpty(engine.Status.DxCall)&&engine.Status.TxEnabled)throw new InvalidOperationException("Сначала завершите текущую связь или остановите её кнопкой СТОП.");
            engine.Cqs.Attempt(call,DateTime.UtcNow);SendReply(row.Decode.Copy());Log("Ручной вызов "+call+". Автомат остаётся выключенным.");
        }
        private string[] SelectedCalls(){
            // Calls come from row Tags, not from the visible text, so renumbering does not affect
            // them. No selection throws.
            string[] calls=waitingView.SelectedItems.Cast<ListViewItem>().Select(delegate(ListViewItem i){return (string)i.Tag;}).ToArray();
            if(calls.Length==0)throw new InvalidOperationException("Выберите строку в листе ожидания.");return calls;
        }
        private string SelectedCall(){
            string[] calls=SelectedCalls();
            if(calls.Length!=1)throw new InvalidOperationException("Выберите одну строку.");return calls[0];
        }
        private void RemoveSelected(){
            foreach(string call in SelectedCalls())engine.Waiting.Remove(call);
        }
        /// <summary>
        /// Copies every option control into engine.Options in one pass, whichever control changed,
        /// then saves. Profile application sets applyingProfile so this does nothing until all
        /// controls hold the new values.
        /// </summary>
        private void ChangeOptions() {
            if(applyingProfile)return;
            engine.Options.Wait73Periods=(int)waitPeriods.Value;
            engine.Options.CallAttempts=(int)callAttempts.Value;
            engine.Options.RunMinutes=(int)runMinutes.Value;
            engine.Options.CqAttemptsBeforeSearch=(int)cqAttempts.Value;
            engine.Options.SearchEnabled=searchEnabled.Checked;
            engine.Options.SwitchPeriodMinutes=(int)switchMinutes.Value;
            engine.Options.QueueMinutes=(int)queueMinutes.Value;
            engine.Options.PriorityAfter73=priorityAfter73.Checked;
            engine.Options.MonitorEnabled=monitor.Checked;
            queueDirty=true;SaveOperatorState();
        }
        /// <summary>
        /// Writes options and queue only when something changed, and never in demo. Tick calls it
        /// again once nextOperatorSave has passed, so a failure is retried after 30 seconds while a
        /// dirty flag raised later is saved within about a second.
        /// </summary>
        private void SaveOperatorState() {
            if(demo||!queueDirty)return;
            nextOperatorSave=DateTime.UtcNow.AddSeconds(1);
            try{
                operatorStore.Save(engine.Options,engine.Waiting.Rows);
                queueDirty=false;
            }
            catch(IOException ex){nextOperatorSave=DateTime.UtcNow.AddSeconds(30);Log("Не удалось сохранить очередь: "+ex.Message);}
            catch(UnauthorizedAccessException ex){nextOperatorSave=DateTime.UtcNow.AddSeconds(30);Log("Не удалось сохранить очередь: "+ex.Message);}
        }
        /// <summary>
        /// Rebuilds the whole queue view from engine rows, numbering from 1 and restoring the
        /// selection by call. The refreshingQueue flag keeps the entry box unchanged while rows are
        /// reselected.
        /// </summary>
        private void RefreshQueue() {
            string[] selected=waitingView.SelectedItems.Cast<ListViewItem>().Select(delegate(ListViewItem i){return(string)i.Tag;}).ToArray();
            refreshingQueue=true;
            waitingView.BeginUpdate();
            try{
                waitingView.Items.Clear();
                int number=0;
                foreach(WaitingStation row in engine.Waiting.Rows){
                    // WaitingState is computed once per row so the text and its colour test agree.
                    string state=WaitingState(row);
                    var item=new ListViewItem((++number).ToString());
                    item.Tag=row.Call;
                    item.SubItems.Add(row.Call);
                    item.SubItems.Add(state);
                    // SNR uses a sign-always format: 5 shows as +5, -12 as -12 and 0 as 0.
                    item.SubItems.Add(row.Decode==null?"":row.Decode.Snr.ToString("+0;-0;0"));
                    item.SubItems.Add(row.Decode==null?"":row.Decode.DeltaFrequency.ToString());
                    item.SubItems.Add(row.LastHeardUtc==DateTime.MinValue?"":row.LastHeardUtc.ToLocalTime().ToString("HH:mm:ss"));
                    // The frequency is shown in MHz with six decimals, so 14074000 becomes
                    // "14.074000 / FT8". Rows with frequency 0 leave the cell empty.
                    item.SubItems.Add(row.Frequency==0?"":(row.Frequency/1000000.0).ToString("F6")+" / "+row.Mode);
                    // Paused rows are brown and an active QSO is green; a pause reason takes
                    // precedence over the QSO colour.
                    if(!string.IsNullOrEmpty(row.PauseReason))item.ForeColor=Color.FromArgb(130,80,30);
                    else if(state=="Идёт QSO")item.ForeColor=Color.FromArgb(20,115,50);
                    waitingView.Items.Add(item);
                    if(selected.Contains(row.Call))item.Selected=true;
                }
            }finally{
                waitingView.EndUpdate();refreshingQueue=false;queueUiDirty=false;
            }
        }
        /// <summary>
        /// Rebuilds the CQ list, keeping a single selection by call. It also runs once a second
        /// through nextCqRefresh, so rows turn grey as their messages stop being fresh.
        /// </summary>
        private void RefreshCqs() {
            string selected=cqView.SelectedItems.Count==1?(string)cqView.SelectedItems[0].Tag:null;
            cqView.BeginUpdate();
            try{
                cqView.Items.Clear();
                DateTime now=DateTime.UtcNow;
                foreach(CqStation row in engine.Cqs.Rows){
                    var item=new ListViewItem(row.Call);item.Tag=row.Call;
                    item.SubItems.Add(row.Decode.Snr.ToString("+0;-0;0"));item.SubItems.Add(row.Decode.DeltaFrequency.ToString());
                    item.SubItems.Add(row.Decode.Message);item.SubItems.Add(row.HeardUtc.ToLocalTime().ToString("HH:mm:ss"));
                    // A row counts as the active QSO only while the radio's DX call equals the
                    // row's call and TX is enabled.
                    bool active=engine.Status!=null&&engine.Status.DxCall==row.Call&&engine.Status.TxEnabled;
                    string state=active?"Идёт QSO":CqState(row,now);item.SubItems.Add(state);
                    if(active)item.ForeColor=Color.FromArgb(20,115,50);
                    else if(!engine.Cqs.Fresh(row,now)||row.Worked)item.ForeColor=Color.Gray;
                    cqView.Items.Add(item);
                    if(row.Call==selected)item.Selected=true;
                }
            }finally{cqView.EndUpdate();cqUiDirty=false;nextCqRefresh=DateTime.UtcNow.AddSeconds(1);}
        }
        /// <summary>
        /// Lists stations paused by monitoring with a countdown. The tab title carries the count,
        /// and the view rebuilds at least once a second.
        /// </summary>
        private void RefreshMonitorTimeouts(){
            DateTime now=DateTime.UtcNow;
            string selected=timeoutView.SelectedItems.Count==1?timeoutView.SelectedItems[0].Text:null;
            timeoutView.BeginUpdate();
            try{
                timeoutView.Items.Clear();
                foreach(CqStation row in engine.Cqs.MonitorTimeouts(now)){
                    // Seconds are rounded up, so 89.2 seconds left becomes 90 and shows as 01:30;
                    // minutes come from TotalMinutes and can exceed 59.
                    TimeSpan left=TimeSpan.FromSeconds(Math.Ceiling((row.MonitorRetryUntilUtc-now).TotalSeconds));
                    var item=new ListViewItem(row.Call);
                    item.SubItems.Add(string.Format("{0:00}:{1:00}",(int)left.TotalMinutes,left.Seconds));
                    item.SubItems.Add(row.MonitorRetryUntilUtc.ToLocalTime().ToString("HH:mm:ss"));
                    item.SubItems.Add("Не ответил на вызовы");
                    timeoutView.Items.Add(item);
                    if(row.Call==selected)item.Selected=true;
                }
                timeoutTab.Text="Пауза мониторинга"+(timeoutView.Items.Count==0?"":"  ·  "+timeoutView.Items.Count);
            }finally{timeoutView.EndUpdate();nextTimeoutRefresh=now.AddSeconds(1);}
        }
        /// <summary>
        /// Every user action runs here: any exception is written to the journal and shown in a
        /// message box, and the window keeps running.
        /// </summary>
        private void Guard(Action action) { try { action(); } catch (Exception ex) { Log(ex.Message); MessageBox.Show(this, ex.Message, "JTDX AutoCQ", MessageBoxButtons.OK, MessageBoxIcon.Asterisk); } }
        /// <summary>
        /// The labels are tried in order: DXCC exclusion, manual or incoming monitoring call,
        /// active QSO with that station, then the queue's own state. A plain waiting row from a
        /// priority country gets the priority label.
        /// </summary>
        private string WaitingState(WaitingStation row){
            if(!CanCallCountry(row.Call))return "Исключение DXCC";
            if(row.Call==engine.ManualMonitorCall)return "Ручное QSO · мониторинг";
            if(row.Call==engine.IncomingMonitorCall)return "Отвечаю · мониторинг";
            RadioStatus status=engine.Status;
            // The status DX call is cleaned before comparing, so a call with extra characters
            // still matches the queue entry.
            if(status!=null&&status.TxEnabled&&Callsign.Clean(status.DxCall)==row.Call)return "Идёт QSO";
            string result=engine.Waiting.State(row,engine.Status);
            return result=="Ожидает"&&IsPriorityCountry(row.Call)?"Ожидает · приоритет":result;
        }
        /// <summary>
        /// The state text is chosen in order: exclusion, manual monitoring call, the engine's next
        /// chosen call, then the list's own state. While monitoring, a callable row is either a
        /// monitoring target or shown as skipped.
        /// </summary>
        private string CqState(CqStation row,DateTime now){
            if(!CanCallCountry(row.Call))return "Исключение DXCC";
            if(row.Call==engine.ManualMonitorCall)return "Ручное QSO · мониторинг";
            if(row.Call==engine.SelectedCqCall)return "Выбрана следующей";
            string result=engine.Cqs.State(row,now);
            if(engine.Monitoring){
                if(engine.Cqs.CanTry(row,now,true)&&engine.IsMonitorCandidate(row,now))return "Цель мониторинга";
                return result=="Можно вызвать"?"Пропущена в мониторинге":result;
            }
            bool priority=IsPriorityCountry(row.Call);
            // A callable row that came from a sign-off message (73, RR73 and the like, held in
            // Signoff) is labelled manual-only. The exception is a priority country while
            // PriorityAfter73 is on, which gets the priority label with the sign-off text.
            bool direct=result=="Можно вызвать"&&row.Signoff!=null;
            if(direct)return !priority||!engine.Options.PriorityAfter73?"Только ручной вызов":"Приоритет DXCC · "+row.Signoff;
            return result=="Можно вызвать"&&priority?"Приоритет DXCC":result;
        }
        /// <summary>
        /// Clears the upstream first, so a missing record, empty host or port 0 leaves log
        /// forwarding off. Otherwise it uses the first IPv4 address of the host. First throws
        /// InvalidOperationException when there is none, and DNS failures throw SocketException.
        /// </summary>
        private void ConfigureUpstream() {
            upstream = null;
            bridge.Upstream = null;
            if (settings.Record == null || string.IsNullOrEmpty(settings.Record.Host) || settings.Record.Port == 0) return;
            Net.IPAddress address = Net.Dns.GetHostAddresses(settings.Record.Host).First(delegate (Net.IPAddress item) { return item.AddressFamily == Net.Sockets.AddressFamily.InterNetwork; });
            upstream = new Net.IPEndPoint(address, settings.Record.Port);
            bridge.Upstream = upstream;
        }
        /// <summary>
        /// Must run while JTDX is closed. It makes sure the executable carries the expected hash
        /// (through SetupDialog if not), then checks the file version, prepares the settings, and
        /// resets all client and list state so the next JTDX start is treated as a new connection.
        /// </summary>
        private void PrepareConnection() {
            if (JtdxPatcher.IsRunning())
                throw new InvalidOperationException("JTDX уже запущен. Закройте его, нажмите «1. Подготовить», затем запустите JTDX обычным способом. При работе с LogHX используйте его значок в журнале.");
            // A missing file or a different hash opens SetupDialog, and cancelling it returns
            // without any change.
            if (!File.Exists(jtdxPath) || JtdxPatcher.HashFile(jtdxPath) != NativeQueueHash) {
                using (SetupDialog setup=new SetupDialog(jtdxPath)) {
                    if (setup.ShowDialog(this) != DialogResult.OK) return;
                    jtdxPath = setup.SelectedPath;
                }
            }
            // The chosen path is saved before the version check, so it is remembered even when the
            // following checks throw.
            preferences.JtdxPath = jtdxPath;
            preferenceStore.Save(preferences);
            string version = FileVersionInfo.GetVersionInfo(jtdxPath).FileVersion;
            if (version!="2.2.160-32A-rc10")
                throw new InvalidOperationException("Эта сборка подготовлена для JTDX 2.2.160-32A-rc10.");
            VerifyNativeQueueSupport();
            // Pending queue edits are flushed before settings.Prepare runs with the current
            // options.
            SaveOperatorState();
            settings.Prepare(engine.Options);
            ConfigureUpstream();
            direction = settings.Direction();
            client = null;
            clientId = null; clientVersion = null;
            bridge.ResetClient();
            tail.Reset();
            replayRequested = nativeStatusSeen = false;
            engine.Waiting.Invalidate();
            engine.Cqs.Invalidate();
            hadProcess = false;
            Log("Настройки окна и приоритеты Автовыбора сохранены. «Одиночное QSO» выключено.");
            Log("Подключение подготовлено. Запустите JTDX. При работе с LogHX используйте его значок в журнале.");
        }
        /// <summary>
        /// Refuses while JTDX runs. After settings.Restore, forwarding is turned off and the client
        /// and lists are reset, the same cleanup Tick performs when JTDX exits.
        /// </summary>
        private void Restore() {
            if (JtdxPatcher.IsRunning()) throw new InvalidOperationException("Закройте JTDX перед восстановлением его настроек.");
            settings.Restore();
            upstream = null;
            bridge.Upstream = null;
            bridge.ResetClient();
            client = null; clientId = null;
            replayRequested = nativeStatusSeen = false;
            engine.Waiting.Invalidate();
            engine.Cqs.Invalidate();
            Log("Прежние настройки восстановлены. JTDX снова готов к запуску.");
        }
        /// <summary>
        /// Final checks before arming. The country table is loaded if any country filter is in use.
        /// In real mode the client, process and ini must all match what Prepare set up, and any
        /// mismatch throws with instructions. Then the engine starts and the selection state is
        /// pushed.
        /// </summary>
        private void StartRadioSession() {
            var options=engine.Options;
            if(options.ExcludedDxcc.Length>0||engine.HasPriorityCountries||(options.MonitorEnabled&&options.MonitorDxcc.Length>0))CountryTable();
            if (!demo) {
                // Requires client id "JTDX", the expected version and a packet within 35 seconds.
                if (client == null || clientId!="JTDX" || clientVersion != "2.2.160-32A-rc10" || (DateTime.UtcNow - lastSeen).TotalSeconds > 35)
                    throw new InvalidOperationException("Нет подтверждённого подключения к JTDX. Нажмите «1. Подготовить», запустите JTDX и подождите до 15 секунд.");
                // Exactly one jtdx process must run, and its image path must equal the chosen path
                // ignoring case. Process objects are disposed whatever the outcome.
                Process[] running = Process.GetProcessesByName("jtdx");
                try {
                    if (running.Length != 1 || !string.Equals(RunningExecutable(running[0].Id), jtdxPath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Запустите единственный экземпляр JTDX из выбранной папки: " + jtdxPath);
                } finally {
                    foreach (Process process in running) process.Dispose();
                }
                IniFile ini = new IniFile(settings.IniPath);
                VerifyNativeQueueSupport();
                int watchdog;
                // The TX watchdog value must parse and lie between 0 and 99; a missing key reads
                // as "60".
                if (!int.TryParse(ini.Get("Configuration","TxWatchdogTimer","60"),out watchdog) || watchdog<0 || watchdog>99)
                    throw new InvalidOperationException("Не удалось прочитать сторожевой таймер JTDX.");
                if (ini.Get("Configuration", "AutoQSOLogging", "false") != "true")
                    throw new InvalidOperationException("Для этой сборки JTDX нужно заново подготовить параметры записи. Закройте JTDX, нажмите «1. Подготовить» и снова запустите JTDX.");
                // Each key has a default that fails the check, so a missing key counts as not
                // prepared.
                if (ini.Get("Common","SingleShotQSO","true")!="false" || ini.Get("Common","QuickCall","false")!="true" || ini.Get("Common","AcceptUDPReplyMessages","1")!="3" || ini.Get("Configuration","StrictDirectionalCQ","false")!="true")
                    throw new InvalidOperationException("Не подготовлено управление очередью. Закройте JTDX, нажмите «1. Подготовить» и снова запустите JTDX. «Одиночное QSO» должно быть выключено.");
                foreach (string kind in new string[]{"AnswerCQ","AnswerInCall","SentRReport","SentRR7373"}) {
                    // Each sequence counter must be enabled and equal the module's option: call
                    // attempts for three of them, and Wait73Periods capped at 5 for SentRR7373.
                    // For example Wait73Periods 8 expects 5, while 3 expects 3.
                    int expected=kind=="SentRR7373"?Math.Min(5,engine.Options.Wait73Periods):engine.Options.CallAttempts;
                    if (ini.Get("Configuration","Seq"+kind+"Count","false")!="true" || ini.Get("Configuration","Seq"+kind+"CounterValue","0")!=expected.ToString())
                        throw new InvalidOperationException("Счётчики JTDX отличаются от выбранных в модуле. Закройте JTDX, повторите «1. Подготовить» и снова запустите JTDX.");
                }
                // Copied from JTDX so the queue follows the program's own worked-before setting.
                engine.Waiting.AnswerWorkedB4=ini.Get("Common","AnswerWorkedB4","false")=="true";
                // The log tail is reset and the direction re-read at each real start.
                tail.Reset();direction=settings.Direction();
            }
            engine.Start(DateTime.UtcNow);
            UpdateNativeSelection(DateTime.UtcNow);
            UpdateUi();
        }
        /// <summary>
        /// Opens the process with the limited-query right and reads its full image path into a
        /// 32768-character buffer. It throws Win32Exception if either call fails and always closes
        /// the handle.
        /// </summary>
        internal static string RunningExecutable(int processId){
            const uint limitedQuery=0x1000;
            IntPtr process=OpenProcess(limitedQuery,false,processId);
            if(process==IntPtr.Zero)throw new System.ComponentModel.Win32Exception();
            try{
                var name=new System.Text.StringBuilder(32768);
                int size=name.Capacity;
                if(!QueryFullProcessImageName(process,0,name,ref size))throw new System.ComponentModel.Win32Exception();
                return name.ToString();
            }finally{CloseHandle(process);}
        }
        /// <summary>
        /// Also run at start, so an executable replaced after Prepare is caught before arming.
        /// </summary>
        private void VerifyNativeQueueSupport() {
            if (JtdxPatcher.HashFile(jtdxPath)!=NativeQueueHash)
                throw new InvalidOperationException("Для AutoCQ 0.9.16 закройте JTDX и нажмите «1. Подготовить», чтобы обновить дополнение.");
        }
        /// <summary>
        /// Every outgoing packet passes here and is dropped in demo mode or when no client is
        /// known.
        /// </summary>
        private void Send(byte[] data) { if (!demo && client != null) bridge.SendToClient(data); }
        /// <summary>
        /// Demo mode fakes a CQ by enabling TX with no DX call and scheduling DemoTick 2 seconds
        /// later. Real mode sends TriggerCq with the engine's period choice and logs the packet
        /// bytes.
        /// </summary>
        private void SendCq() {
            if (demo) {
                demoPeer="W1AW";
                SetDemoStatus(true,false,"",engine.CqTxFirst);
                demoStep=0;demoNext=DateTime.UtcNow.AddSeconds(2);return;
            }
            byte[] trigger = QtPacket.TriggerCq(clientId,schema,direction,engine.CqTxFirst,true);
            DiagnosticEvent("TX COMMAND TriggerCQ schema="+schema+" period="+engine.CqTxFirst+" endpoint="+client+" bytes="+BitConverter.ToString(trigger));
            Send(trigger);
        }
        private void SendReply(DecodedMessage decode) { SendReply(decode,false); }
        /// <summary>
        /// In demo the peer is the CQ row whose message matches. Failing that, or for queued
        /// replies, it is the cleaned second word of the message, so "K1ABC W2ABC FN20" gives
        /// W2ABC. Real mode first pushes the selection state, then sends the queued or visible-CQ
        /// reply.
        /// </summary>
        private void SendReply(DecodedMessage decode, bool queued) {
            if (demo) {
                CqStation row = queued ? null : engine.Cqs.Rows.FirstOrDefault(delegate (CqStation item) { return item.Decode.Message == decode.Message; });
                demoPeer=row!=null?row.Call:Callsign.Clean(decode.Message.Split(new char[]{' '},StringSplitOptions.RemoveEmptyEntries)[1]);
                DemoCall(demoPeer,CallerQueue.ReplyFirst(decode,engine.Status.Mode));return;
            }
            UpdateNativeSelection(DateTime.UtcNow);
            DiagnosticEvent("TX COMMAND "+(queued?"QueueReply":"Reply")+" message="+decode.Message+" time="+decode.Milliseconds+" snr="+decode.Snr+" df="+decode.DeltaFrequency+" endpoint="+client);
            Send(queued ? QtPacket.ReplyToCaller(clientId, schema, decode) : QtPacket.ReplyToVisibleCq(clientId, schema, decode));
        }
        /// <summary>
        /// Calls a station by name in the current TX period; demo mode runs the same scripted QSO
        /// as a reply.
        /// </summary>
        private void SendDirectCall(string call) {
            if(demo){DemoCall(call,engine.Status.TxFirst);return;}
            UpdateNativeSelection(DateTime.UtcNow);
            DiagnosticEvent("TX COMMAND DirectCall call="+call+" period="+engine.Status.TxFirst);
            Send(QtPacket.CallStation(clientId,schema,call));
        }
        /// <summary>
        /// Starts the scripted demo QSO: TX on with the peer as DX call, step counter reset, and
        /// the first step due in 2 seconds.
        /// </summary>
        private void DemoCall(string call,bool txFirst){demoPeer=call;SetDemoStatus(true,false,call,txFirst);demoStep=0;demoNext=DateTime.UtcNow.AddSeconds(2);}
        /// <summary>
        /// Demo feeds the engine a halt log line and turns TX off. Real mode sends Halt only once a
        /// client id is known, then updates the selection state; socket errors are only logged.
        /// </summary>
        private void SendHalt() {
            if (demo) {
                if (engine.Status != null) {
                    engine.OnLine("Halt Tx triggered at RX: UDP request ", DateTime.UtcNow);
                    SetDemoStatus(false,false,"");
                }
                return;
            }
            try {
                if (clientId!=null) {
                    Send(QtPacket.Halt(clientId,schema));
                    DiagnosticEvent("TX COMMAND HaltTX endpoint="+client);
                }
                UpdateNativeSelection(DateTime.UtcNow);
            } catch (Net.Sockets.SocketException ex) { Log("Команда остановки: " + ex.Message); }
        }
        /// <summary>
        /// Sends HoldNativeSelection when any of the four engine wishes differs from the last sent
        /// values. While armed it is also resent every 750 ms even without changes; when not armed
        /// it goes out only on a change.
        /// </summary>
        private void UpdateNativeSelection(DateTime now) {
            if (demo) return;
            if (clientId == null) return;
            bool wantsHold=engine.HoldNativeSelection;
            bool wantsManaged=engine.Armed;
            bool wantsListen73=engine.ListenAfterFinal73;
            bool wantsRepeat73=engine.RepeatFinal73;
            // Example: armed and unchanged, with the last packet 500 ms ago, returns here; at 750
            // ms it resends.
            if(wantsHold==selectionHeld && wantsManaged==managedSession && wantsListen73==listenAfter73 && wantsRepeat73==repeatFinal73
                    && (!wantsManaged || now<nextSelectionPacket))
                return;
        Send(QtPacket.HoldNativeSelection(clientId,schema,wantsHold,wantsManaged,wantsListen73,wantsRepeat73));
            selectionHeld=wantsHold;managedSession=wantsManaged;listenAfter73=wantsListen73;repeatFinal73=wantsRepeat73;
            nextSelectionPacket=now.AddMilliseconds(750);
        }
        /// <summary>
        /// Handles each datagram from the bridge. A new endpoint resets lists and sent-state flags
        /// and asks for a replay. Then client identity and status are recorded, decodes go to the
        /// engine once a status has been seen, and type 6 is handled as JTDX closing.
        /// </summary>
        private void HandlePacket(QtPacket packet) {
            if (client == null || !client.Equals(bridge.Client)) {
                engine.Waiting.Invalidate();
                engine.Cqs.Invalidate();
                replayRequested=nativeStatusSeen=selectionHeld=managedSession=listenAfter73=repeatFinal73=false;
                replayWanted=true;
                nextReplayRequest=DateTime.MinValue;
            }
            client = bridge.Client; clientId = packet.Id; schema = packet.Schema; lastSeen = DateTime.UtcNow;
            // Only type 0 packets carry the version; other types keep the last value.
            if (packet.Type==0) clientVersion = packet.Version;
            if (packet.Status != null) {
                // The first status of a connection clears replayRequested, so the one-time Replay
                // below is sent again for this connection.
                if(!nativeStatusSeen){nativeStatusSeen=true;replayRequested=false;}
                // A replay is wanted on the first status and whenever decoding switches from on to
                // off.
                if(engine.Status==null||(engine.Status.Decoding&&!packet.Status.Decoding))replayWanted=true;
                // A change of DX call or TX period changes queue state text, so the queue view is
                // marked for rebuild.
                if(engine.Status==null||engine.Status.DxCall!=packet.Status.DxCall||engine.Status.TxFirst!=packet.Status.TxFirst)queueUiDirty=true;
                engine.OnStatus(packet.Status, DateTime.UtcNow);
            }
            // Decodes before the first status are dropped; a new decode asks for a fresh replay of
            // the visible list.
            if(packet.Decode!=null&&nativeStatusSeen){
                if(packet.Decode.IsNew)replayWanted=true;
                engine.OnDecode(packet.Decode,DateTime.UtcNow);
            }
            if(packet.Type==3){
                engine.Cqs.Invalidate();replayWanted=true;
            }
            // One Replay per connection, sent only after the expected version has been seen.
            if (!replayRequested && clientVersion=="2.2.160-32A-rc10") {
                replayRequested=true;Send(QtPacket.Replay(clientId,schema));
            }
            // Type 6 stops the engine without a halt command and forgets the client, so the next
            // packet starts a fresh connection.
            if (packet.Type == 6) {
                engine.Stop("JTDX закрыт. Автомат выключен.", false);
                client=null;clientId=null;replayRequested=nativeStatusSeen=false;
                engine.Waiting.Invalidate();engine.Cqs.Invalidate();
            }
            UpdateNativeSelection(DateTime.UtcNow);
        }
        /// <summary>
        /// One timer step. It reads the radio side (log lines, bridge packets, process presence),
        /// cleans up if JTDX has exited, requests a replay if due, and advances the engine. Then it
        /// pushes selection state, saves if due, and refreshes the screen and diagnostics.
        /// </summary>
        private void Tick(object sender, EventArgs args) {
            try {
                if (demo) {
                    DemoTick();
                } else {
                    if(engine.Monitoring)tail.Read(delegate(string line){ engine.OnLine(line,DateTime.UtcNow); });
                    bridge.Poll();
                    tail.Read(delegate(string line){ engine.OnLine(line,DateTime.UtcNow); });
                    // Presence is read every tick and also gates the Prepare, Restore and two
                    // option editors in UpdateUi.
                    bool present = JtdxPatcher.IsRunning();
                    jtdxPresent=present;
                    if (present && settings.Record != null) hadProcess = true;
                    // JTDX has exited after running with prepared settings: the engine stops,
                    // JTDX's previous settings are restored and all client state is forgotten. A
                    // close deferred by ClosingForm completes here.
                    if (!present && hadProcess) {
                        hadProcess = false;
                        engine.Stop("JTDX закрыт. Автомат выключен.", false);
                        settings.Restore();
                        upstream = null;
                        bridge.Upstream = null;
                        bridge.ResetClient();
                        client = null;
                        clientId = null;
                        replayRequested = nativeStatusSeen = false;
                        engine.Waiting.Invalidate();
                        engine.Cqs.Invalidate();
                        Log("Прежние настройки JTDX восстановлены.");
                        if (closeWhenDone) { closeWhenDone = false; Close(); return; }
                    }
                }
                DateTime now=DateTime.UtcNow;
                // A replay is sent only with a known client that has reported status, not while
                // JTDX is decoding, and at most every 500 ms. The CQ list is invalidated first so
                // the replayed rows replace it.
                if(!demo&&replayWanted&&clientId!=null&&nativeStatusSeen&&now>=nextReplayRequest&&(engine.Status==null||!engine.Status.Decoding)){
                    replayWanted=false;nextReplayRequest=now.AddMilliseconds(500);
                    engine.Cqs.Invalidate();
                    Send(QtPacket.Replay(clientId,schema));pendingReplayUntil=now.AddMilliseconds(130);
                }
                engine.WaitForVisibleCqsUntil=pendingReplayUntil;
                // The second argument tells the engine whether the radio counts as connected
                // (always in demo, otherwise a packet within 35 seconds).
                engine.Tick(DateTime.UtcNow,demo||(client!=null&&(DateTime.UtcNow-lastSeen).TotalSeconds<35));
                UpdateNativeSelection(now);
                if(DateTime.UtcNow>=nextOperatorSave)SaveOperatorState();
                UpdateUi();
                WriteDiagnostic();
            } catch (Exception ex) {
                engine.Stop("Ошибка: " + ex.Message, true);
                UpdateUi();
            }
        }
        /// <summary>
        /// Recomputes every enabled state and label from engine state, then rebuilds lists that are
        /// dirty or due. It is called on every tick and after most user actions.
        /// </summary>
        private void UpdateUi() {
            // Start needs no load in progress, no armed session, and in real mode a client with
            // the expected version.
            start.Enabled = !startingWithHistory && !engine.Armed && (demo || (client != null && clientVersion == "2.2.160-32A-rc10"));
            start.BackColor = start.Enabled ? Teal : Color.FromArgb(226,235,235);
            start.FlatAppearance.BorderColor = start.Enabled ? Teal : Color.FromArgb(199,213,215);
            // Wait and call counts are written into JTDX's ini by Prepare and checked at start, so
            // they lock while JTDX runs. The other options lock only while armed.
            waitPeriods.Enabled = callAttempts.Enabled = !engine.Armed && (demo || !jtdxPresent);
            runMinutes.Enabled = cqAttempts.Enabled = searchEnabled.Enabled = priorityAfter73.Enabled = switchMinutes.Enabled = queueMinutes.Enabled=!engine.Armed;
            exclusions.Enabled = priorities.Enabled = monitor.Enabled=monitorSetup.Enabled=!engine.Armed;
            start.Text = monitor.Checked ? "2. Включить мониторинг" : "2. Включить автомат";
            int monitorCount=engine.Options.MonitorDxcc.Length+engine.Options.MonitorCalls.Length+engine.Options.MonitorMasks.Length;
            monitorSetup.Text=monitorCount==0?"Цели мониторинга":"Цели мониторинга  ·  "+monitorCount;
            callSelectedCq.Enabled=!engine.Finishing;
            UpdateListHint();
            exclusions.Text=engine.Options.ExcludedDxcc.Length==0?"Исключения DXCC":"Исключения DXCC  ·  "+engine.Options.ExcludedDxcc.Length;
            priorities.Text=engine.Options.PriorityDxcc.Length==0?"Приоритетные DXCC":"Приоритетные DXCC  ·  "+engine.Options.PriorityDxcc.Length;
            // Prepare and Restore stay disabled while JTDX runs or a session is armed; in demo
            // they stay off as set in the constructor.
            if(!demo){open.Enabled=!jtdxPresent&&!engine.Armed;restore.Enabled=!jtdxPresent&&!engine.Armed;}
            optionsHint.Text=engine.Armed?"Параметры сеанса можно изменить после его завершения.":!demo&&jtdxPresent?"Для изменения ожидания 73 и числа вызовов закройте JTDX. Остальные поля доступны.":"Настройте ожидание 73 и число вызовов перед подготовкой JTDX.";
            status.ForeColor = engine.Armed ? Teal : Slate;
            // The status line is overwritten only while awaiting 73. Otherwise it keeps the last
            // Log message.
            if (engine.Awaiting73)
                status.Text = "Ожидаю 73 от " + engine.WaitingCall + ". Ответных периодов: " + engine.Options.Wait73Periods + "; срок до " + engine.ConfirmationDeadline.ToLocalTime().ToString("HH:mm:ss") + ".";
            bool connected = demo || (client != null && (DateTime.UtcNow - lastSeen).TotalSeconds < 35);
            if (connected && engine.Status != null) {
                var s=engine.Status;string transmit=s.Transmitting?"передача":s.TxEnabled?"TX разрешён":"приём";
                string self=!engine.Armed&&(s.TxEnabled||s.Transmitting)?" (самостоятельно)":"";
                // The TX slot text comes from mode and period: FT8 with TxFirst shows "00/30" and
                // otherwise "15/45"; FT4 has its own four slots; any other mode shows a dash.
                string slot=s.Mode=="FT8"?(s.TxFirst?"00/30":"15/45"):s.Mode=="FT4"?(s.TxFirst?"0/15/30/45":"7,5/22,5/37,5/52,5"):"—";
                // Format slots: frequency in MHz, mode, slot, transmit state with the self-started
                // marker, then the DX call.
                radio.Text=string.Format("{2} МГц    {3}    TX {5}    ·    {0}{1}    ·    {4}",transmit,self,(s.Frequency/1000000.0).ToString("F6"),s.Mode,string.IsNullOrEmpty(s.DxCall)?"DX —":"DX "+s.DxCall,slot);
                radio.ForeColor=s.Transmitting?Amber:Color.White;
            }
            else { radio.Text = "JTDX не подключён"; radio.ForeColor = counts.ForeColor; }
            counts.Text="QSO в журнале  "+engine.LoggedCount+"    ·    73 получено  "+engine.ConfirmedCount+"    ·    Без 73  "+engine.Missing73Count+
                (engine.Monitoring?"    ·    Целей мониторинга  "+monitorCount:"    ·    Очередь  "+engine.Waiting.Rows.Count+"    ·    CQ без ответа  "+engine.UnansweredCqs+"/"+engine.Options.CqAttemptsBeforeSearch);
            // Shows finishing first, then the remaining time clamped at zero; for example 1 hour 5
            // minutes 3 seconds left reads 01:05:03.
            if(engine.Finishing){sessionInfo.Text="Завершаю QSO и очередь";sessionInfo.ForeColor=Amber;}
            else if(engine.Armed){TimeSpan left=engine.SessionDeadline-DateTime.UtcNow;if(left<TimeSpan.Zero)left=TimeSpan.Zero;sessionInfo.Text=string.Format("{0} {1:00}:{2:00}:{3:00}",engine.Monitoring?"Мониторинг":"Осталось",(int)left.TotalHours,left.Minutes,left.Seconds);sessionInfo.ForeColor=Mint;}
            else {sessionInfo.Text="AutoCQ выключен";sessionInfo.ForeColor=counts.ForeColor;}
            // The queue rebuilds only when flagged, while the CQ and pause lists also rebuild on
            // their once-a-second schedule.
            if(queueUiDirty)RefreshQueue();
            if(cqUiDirty||DateTime.UtcNow>=nextCqRefresh)RefreshCqs();
            if(DateTime.UtcNow>=nextTimeoutRefresh)RefreshMonitorTimeouts();
        }
        /// <summary>
        /// Also sets the status line and writes a diagnostic line. When the journal passes 30000
        /// characters only the last 15000 are kept before appending.
        /// </summary>
        private void Log(string message) { lastNotice=message; status.Text = message; if (journal.TextLength > 30000) journal.Text = journal.Text.Substring(journal.TextLength - 15000); journal.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine); DiagnosticEvent(message); }
        /// <summary>
        /// Appends a timestamped line to runtime.log in the state directory; it does nothing in
        /// demo or before settings exist, and file errors are ignored.
        /// </summary>
        private void DiagnosticEvent(string message){
            if(demo||settings==null)return;
            try{
                Directory.CreateDirectory(settings.StateDirectory);
                File.AppendAllText(Path.Combine(settings.StateDirectory,"runtime.log"),DateTimeOffset.Now.ToString("O")+" "+message+Environment.NewLine,new UTF8Encoding(false));
            }catch(IOException){}catch(UnauthorizedAccessException){}
        }
        /// <summary>
        /// At most once a second, writes a full state snapshot to status.xml through a .tmp file,
        /// so a reader never sees a half-written file. File errors are ignored and retried a second
        /// later.
        /// </summary>
        private void WriteDiagnostic() {
            if (demo || settings == null || DateTime.UtcNow < nextDiagnosticWrite) return;
            nextDiagnosticWrite=DateTime.UtcNow.AddSeconds(1);
            try {
                Directory.CreateDirectory(settings.StateDirectory);
                string file=Path.Combine(settings.StateDirectory,"status.xml"), temporary=file+".tmp";
                using (XmlWriter xml=XmlWriter.Create(temporary,new XmlWriterSettings{Indent=true,Encoding=new UTF8Encoding(false)})) {
                    xml.WriteStartElement("AutoCQ");
                    xml.WriteElementString("Version", "0.9.16.0");
                    xml.WriteElementString("UpdatedUtc", DateTime.UtcNow.ToString("O"));
                    xml.WriteElementString("Connected", (client != null && (DateTime.UtcNow - lastSeen).TotalSeconds < 35).ToString());
                    xml.WriteElementString("JtdxVersion", clientVersion == null ? "" : clientVersion);
                    xml.WriteElementString("Armed", engine.Armed.ToString());
                    xml.WriteElementString("Monitoring",engine.Monitoring.ToString());
                    xml.WriteElementString("ManualMonitorCall",engine.ManualMonitorCall);
                    xml.WriteElementString("IncomingMonitorCall",engine.IncomingMonitorCall);
                    xml.WriteElementString("Pending", engine.Pending.ToString());
                    xml.WriteElementString("LoggedQsoCount",engine.LoggedCount.ToString());
                    xml.WriteElementString("ConfirmedQsoCount",engine.ConfirmedCount.ToString());
                    xml.WriteElementString("Missing73Count",engine.Missing73Count.ToString());
                    xml.WriteElementString("Awaiting73", engine.Awaiting73.ToString());
                    xml.WriteElementString("ListenAfterFinal73",engine.ListenAfterFinal73.ToString());
                    xml.WriteElementString("RepeatFinal73",engine.RepeatFinal73.ToString());
                    xml.WriteElementString("WaitingCall", engine.WaitingCall);
                    xml.WriteElementString("ConfirmationDeadlineUtc", engine.Awaiting73 ? engine.ConfirmationDeadline.ToString("O") : "");
                    xml.WriteElementString("CqCommandCount", engine.Resumes.ToString());
                    xml.WriteElementString("ReplyCommandCount", engine.ReplyCommands.ToString());
                    xml.WriteElementString("Wait73Periods",engine.Options.Wait73Periods.ToString());
                    xml.WriteElementString("CallAttempts",engine.Options.CallAttempts.ToString());
                    xml.WriteElementString("RunMinutes",engine.Options.RunMinutes.ToString());
                    xml.WriteElementString("CqAttemptsBeforeSearch",engine.Options.CqAttemptsBeforeSearch.ToString());
                    xml.WriteElementString("SwitchPeriodMinutes",engine.Options.SwitchPeriodMinutes.ToString());
                    xml.WriteElementString("QueueMinutes",engine.Options.QueueMinutes.ToString());
                    xml.WriteElementString("ExcludedDxcc",string.Join(",",engine.Options.ExcludedDxcc));
                    xml.WriteElementString("PriorityDxcc",string.Join(",",engine.Options.PriorityDxcc));
                    xml.WriteElementString("SearchEnabled",engine.Options.SearchEnabled.ToString());
                    xml.WriteElementString("PriorityAfter73",engine.Options.PriorityAfter73.ToString());
                    xml.WriteElementString("Searching",engine.Searching.ToString());
                    xml.WriteElementString("Finishing",engine.Finishing.ToString());
                    xml.WriteElementString("UnansweredCqs",engine.UnansweredCqs.ToString());
                    xml.WriteElementString("SelectedCqCall",engine.SelectedCqCall);
                    xml.WriteElementString("SessionDeadlineUtc",engine.Armed && engine.SessionDeadline!=DateTime.MaxValue?engine.SessionDeadline.ToString("O"):"");
                    xml.WriteStartElement("WaitingList");
                    foreach (WaitingStation row in engine.Waiting.Rows) {
                        xml.WriteStartElement("Station");
                        xml.WriteElementString("Call",row.Call);xml.WriteElementString("State",WaitingState(row));
                        xml.WriteElementString("QueuedUtc",row.QueuedUtc.ToString("O"));
                        xml.WriteElementString("LastHeardUtc",row.LastHeardUtc.ToString("O"));
                        xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    xml.WriteStartElement("HeardCQ");
                    foreach (CqStation row in engine.Cqs.Rows) {
                        xml.WriteStartElement("Station");
                        xml.WriteElementString("Call",row.Call);xml.WriteElementString("State",CqState(row,DateTime.UtcNow));
                        xml.WriteElementString("HeardUtc",row.HeardUtc.ToString("O"));xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    xml.WriteStartElement("MonitorTimeouts");
                    foreach(CqStation row in engine.Cqs.MonitorTimeouts(DateTime.UtcNow)){
                        xml.WriteStartElement("Station");xml.WriteElementString("Call",row.Call);xml.WriteElementString("RetryUtc",row.MonitorRetryUntilUtc.ToString("O"));xml.WriteEndElement();
                    }
                    xml.WriteEndElement();
                    xml.WriteElementString("Notice",lastNotice);
                    if (engine.Status != null) {
                        var s = engine.Status;
                        xml.WriteElementString("FrequencyHz", s.Frequency.ToString());
                        xml.WriteElementString("Mode",s.Mode);xml.WriteElementString("DxCall",s.DxCall==null?"":s.DxCall);
                        xml.WriteElementString("TxEnabled", s.TxEnabled.ToString());
                        xml.WriteElementString("Transmitting", s.Transmitting.ToString());
                        xml.WriteElementString("Decoding", s.Decoding.ToString());
                        xml.WriteElementString("TxFirst",s.TxFirst.ToString());
                    }
                    xml.WriteEndElement();
                }
                // The first write moves the temp file into place; later writes replace the
                // existing file.
                if(File.Exists(file))File.Replace(temporary,file,null);else File.Move(temporary,file);
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        /// <summary>
        /// Feeds the engine a fixed demo status. When no period is given, the TX period is kept
        /// from the previous status, or TxFirst if there is none.
        /// </summary>
        private void SetDemoStatus(bool enabled,bool transmitting,string call,bool? period=null) {engine.OnStatus(new RadioStatus{Frequency=14074000,Mode="FT8",DxCall=call,DeCall="K1ABC",TxEnabled=enabled,Transmitting=transmitting,TxFirst=period.HasValue?period.Value:engine.Status==null||engine.Status.TxFirst},DateTime.UtcNow);}
        /// <summary>
        /// Gives the demo three fresh CQs. The heard time is 30 seconds ago, rounded down to a
        /// 30-second boundary plus 15; for example at 12:00:50 it becomes 12:00:15, which is also
        /// encoded as milliseconds of the day.
        /// </summary>
        private void SeedDemoCqs() {
            DateTime now=DateTime.UtcNow;
            DateTime heard=now.AddSeconds(-30);heard=heard.Date.AddHours(heard.Hour).AddMinutes(heard.Minute).AddSeconds(heard.Second/30*30+15);
            foreach(string call in new string[]{"W4ABC","W5ABC","W6ABC"})
                engine.OnDecode(new DecodedMessage{IsNew=true,Milliseconds=(uint)heard.TimeOfDay.TotalMilliseconds,Snr=-8,DeltaTime=0.1,DeltaFrequency=1750,Mode="~",Message="CQ "+call+" FN20"},now);
        }
        /// <summary>
        /// Advances the scripted QSO every 2 seconds while TX is enabled. Step 1 starts
        /// transmitting. Step 2 logs the QSO after an RR73 line and, the first time only, adds two
        /// stations calling the operator. Step 3 receives 73 and halts.
        /// </summary>
        private void DemoTick() {
            if ((!engine.Status.TxEnabled) || DateTime.UtcNow < demoNext) return;
            demoNext = DateTime.UtcNow.AddSeconds(2);
            demoStep++;
            if(demoStep==1){SetDemoStatus(true,true,demoPeer);Log("ДЕМО: проводится QSO с "+demoPeer+".");}
            if(demoStep==2){
                engine.OnLine(DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+".000(0) Transmitting 14.074 MHz + 1500Hz FT8: "+demoPeer+" K1ABC RR73",DateTime.UtcNow);
                engine.OnLine("QSO logged: "+demoPeer,DateTime.UtcNow);
                SetDemoStatus(true,false,demoPeer);
                if(!demoSeeded){
                    demoSeeded=true;
                    DateTime heard=DateTime.UtcNow.AddSeconds(-30);heard=heard.Date.AddHours(heard.Hour).AddMinutes(heard.Minute).AddSeconds(heard.Second/30*30+15);
                    foreach(string call in new string[]{"W2ABC","W3ABC"})
                        engine.OnDecode(new DecodedMessage{IsNew=true,Milliseconds=(uint)heard.TimeOfDay.TotalMilliseconds,Snr=-11,DeltaTime=0.2,DeltaFrequency=1500,Mode="~",Message="K1ABC "+call+" FN20"},DateTime.UtcNow);
                }
            }
            if(demoStep==3){
                engine.OnLine(DateTime.UtcNow.ToString("yyyyMMdd_HHmmss")+" -10 0.1 1500 ~ K1ABC "+demoPeer+" 73",DateTime.UtcNow);
                engine.OnLine("Halt Tx triggered at RX: FIN, end of QSO, Singleshot 14.074 MHz",DateTime.UtcNow);
                SetDemoStatus(false,false,"");
            }
        }
        /// <summary>
        /// Stopping the engine and saving happen on every close attempt. While JTDX runs with
        /// prepared settings the close is cancelled and the window hides to the tray, and Tick
        /// finishes the close after JTDX exits. Otherwise JTDX settings are restored and the bridge
        /// disposed.
        /// </summary>
        private void ClosingForm(object sender, FormClosingEventArgs e) {
            engine.Stop("Автомат выключен.", true);SaveOperatorState();
            if (!demo && JtdxPatcher.IsRunning() && settings.Record!=null) {
                e.Cancel = true;
                closeWhenDone = true;
                Hide();
                tray.Visible = true;
                tray.ShowBalloonTip(5000, "Автомат остановлен", "Модуль поддерживает подключение журнала и закроется после закрытия JTDX.", ToolTipIcon.Info);
                return;
            }
            if (!demo) {
                settings.Restore();
                bridge.Dispose();
            }
            timer.Stop();
            tray.Dispose();
            updatesTip.Dispose();
        }
        /// <summary>
        /// Adds the "why skipped" button, enabled only with one CQ row selected, and the tools
        /// menu. The menu is disposed with the form.
        /// </summary>
        private void InitializeOperatorTools(){
            whyCq.Text="Почему пропущена?";whyCq.SetBounds(469,571,208,30);whyCq.Enabled=false;
            whyCq.Click+=delegate{Guard(ShowStationReason);};
            cqView.SelectedIndexChanged+=delegate{whyCq.Enabled=cqView.SelectedItems.Count==1;};
            Controls.Add(whyCq);
            Button tools=new Button{Text="Журнал и профили ▾"};
            tools.SetBounds(744,571,190,30);tools.Anchor=AnchorStyles.Top|AnchorStyles.Right;
            StyleButton(tools,Color.White,Ink,Color.FromArgb(201,213,224));
            Controls.Add(tools);
            ContextMenuStrip menu=new ContextMenuStrip();
            ToolStripItem source=menu.Items.Add("Основной журнал",null,delegate{Guard(ChooseLogbook);});
            ToolStripItem profiles=menu.Items.Add("Профили настроек",null,delegate{Guard(ShowProfiles);});
            ToolStripItem targets=menu.Items.Add("Подбор целей DXCC",null,delegate{Guard(ChooseDxccFromLogbook);});
            menu.Items.Add("Итоги сеанса",null,delegate{Guard(ShowSessionSummary);});
            // Item states are computed each time the menu opens: logbook choice needs no armed
            // session and no start in progress, target picking also needs no load running, and
            // profiles need no start in progress.
            menu.Opening+=delegate{source.Enabled=!engine.Armed&&!startingWithHistory;targets.Enabled=source.Enabled&&!loadingTargets;profiles.Enabled=!startingWithHistory;};
            tools.Click+=delegate{menu.Show(tools,new Point(0,tools.Height));};
            Disposed+=delegate{menu.Dispose();};
        }
        /// <summary>
        /// JTDX's own ADIF log in the profile folder; it is null in demo.
        /// </summary>
        private string NativeLogbook{get{return demo?null:Path.Combine(settings.Profile,"wsjtx_log.adi");}}
        /// <summary>
        /// Picks a logbook automatically. With no LogHX3 process it returns the native log.
        /// Otherwise it looks for .lhx2 files in a Log folder beside each LogHX3 executable, or in
        /// a LogHX\Log folder on the system drive if no path could be read. One file wins, several
        /// files need one named like the operator's call, and anything else falls back to the
        /// native log.
        /// </summary>
        private string AutomaticLogbook(){
            if(demo)return @"C:\Radio\Log\Example.lhx2";
            Process[] loghx=Process.GetProcessesByName("LogHX3");
            if(loghx.Length==0)return NativeLogbook;
            var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try{foreach(Process process in loghx)try{string path=RunningExecutable(process.Id);if(!string.IsNullOrEmpty(path))directories.Add(Path.Combine(Path.GetDirectoryName(path),"Log"));}catch(System.ComponentModel.Win32Exception){}catch(InvalidOperationException){}}finally{foreach(Process process in loghx)process.Dispose();}
            if(directories.Count==0)directories.Add(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory),"LogHX","Log"));
            var files=new List<string>();
            foreach(string directory in directories.Where(Directory.Exists))
                try{files.AddRange(Directory.GetFiles(directory,"*.lhx2"));}catch(IOException){}catch(UnauthorizedAccessException){}
            if(files.Count==1)return files[0];
            string own=engine.Status==null?"":Callsign.Clean(engine.Status.DeCall);
            string[] matching=files.Where(delegate(string file){return string.Equals(Path.GetFileNameWithoutExtension(file),own,StringComparison.OrdinalIgnoreCase);}).ToArray();
            return matching.Length==1?matching[0]:NativeLogbook;
        }
        /// <summary>
        /// A saved non-blank path always wins over automatic detection.
        /// </summary>
        private string PrimaryLogbook(){return !string.IsNullOrWhiteSpace(preferences.LogbookPath)?preferences.LogbookPath:AutomaticLogbook();}
        /// <summary>
        /// Names the source for messages: the native path is JTDX, a non-.lhx2 file is an ADIF
        /// export, and any other file is LogHX.
        /// </summary>
        private string LogbookName(string file){return string.Equals(file,NativeLogbook,StringComparison.OrdinalIgnoreCase)?"JTDX":!string.Equals(Path.GetExtension(file),".lhx2",StringComparison.OrdinalIgnoreCase)?"экспорт ADIF":"LogHX";}
        /// <summary>
        /// Reads history on a worker thread, using the ADIF reader for the native log and
        /// LogbookHistory.Read for anything else. The callback gets either history or an error, and
        /// is skipped if the form is gone. Demo mode answers synchronously.
        /// </summary>
        private void ReadLogbook(string file,Action<LogbookHistory,Exception> completed){
            if(demo){completed(DemoLogbook(),null);return;}
            string local=NativeLogbook;
            var worker=new BackgroundWorker();
            worker.DoWork+=delegate(object sender,DoWorkEventArgs eventArgs){
                eventArgs.Result=string.Equals(file,local,StringComparison.OrdinalIgnoreCase)?new LogbookHistory(local,JtdxAdif.Contacts(local)):LogbookHistory.Read(file);
            };
            worker.RunWorkerCompleted+=delegate(object sender,RunWorkerCompletedEventArgs eventArgs){
                worker.Dispose();
                if(IsDisposed||Disposing)return;
                completed(eventArgs.Error==null?(LogbookHistory)eventArgs.Result:null,eventArgs.Error);
            };
            worker.RunWorkerAsync();
        }
        /// <summary>
        /// Starts asynchronously: takes a new token, disables Start, and reads the primary logbook.
        /// If a non-native logbook fails, it retries with the native log before finishing.
        /// </summary>
        private void StartAutomation(){
            if(startingWithHistory||engine.Armed)return;
            string file=PrimaryLogbook();int request=++historyStartRequest;
            startingWithHistory=true;UpdateUi();
            ReadLogbook(file,delegate(LogbookHistory history,Exception failure){
                if(request!=historyStartRequest)return;
                if(failure!=null && !string.Equals(file,NativeLogbook,StringComparison.OrdinalIgnoreCase)) {
                    Log("Основной журнал недоступен. Проверяю локальный журнал JTDX.");
                    ReadLogbook(NativeLogbook,delegate(LogbookHistory local,Exception error){FinishStart(request,local,error);});
                } else FinishStart(request,history,failure);
            });
        }
        /// <summary>
        /// Ignores stale tokens. A failed read still starts the session with empty history, and any
        /// start error goes through Guard.
        /// </summary>
        private void FinishStart(int request,LogbookHistory history,Exception failure){
            if(request!=historyStartRequest)return;
            startingWithHistory=false;startupHistory=history??LogbookHistory.Empty;UpdateUi();
            if(failure!=null)Log("История связей недоступна. Автомат запустится без данных прошлых сеансов.");
            else if(!demo)Log("История связей загружена из журнала "+LogbookName(history.Path)+".");
            Guard(StartRadioSession);
        }
        /// <summary>
        /// Bumping the token cancels any start still reading history, so its callback returns
        /// without arming.
        /// </summary>
        private void HaltAutomation(){historyStartRequest++;startingWithHistory=false;engine.Stop("Остановлено оператором.",true);UpdateUi();}
        /// <summary>
        /// Saves the chosen logbook path; if saving throws, the previous path is put back and the
        /// error is rethrown to Guard.
        /// </summary>
        private void ChooseLogbook(){
            string selected=AutomaticLogbook();
            using(var dialog=new LogbookSourceDialog(preferences.LogbookPath,selected,LogbookName(selected))){
                if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                string previous=preferences.LogbookPath;
                preferences.LogbookPath=dialog.ChosenFile;
                try{preferenceStore.Save(preferences);}catch{preferences.LogbookPath=previous;throw;}
            }
        }
        /// <summary>
        /// Works on copies: profiles with no name or options are dropped and the rest are copied
        /// and validated. The dialog edits the copies, changed profiles are saved with rollback on
        /// failure, and a chosen profile is then applied.
        /// </summary>
        private void ShowProfiles(){
            var profiles=(preferences.Profiles??new List<OperatorProfile>()).Where(delegate(OperatorProfile profile){return profile!=null&&!string.IsNullOrWhiteSpace(profile.Name)&&profile.Options!=null;}).Select(delegate(OperatorProfile profile){return new OperatorProfile{Name=profile.Name,Options=profile.Options.Copy()};}).ToList();
            foreach(var profile in profiles)profile.Options.Validate();
            using(var dialog=new ProfilesDialog(profiles,engine.Options.Copy(),!engine.Armed)){
                dialog.ShowDialog(this);
                if(dialog.Changed){var previous=preferences.Profiles;preferences.Profiles=profiles;try{preferenceStore.Save(preferences);}catch{preferences.Profiles=previous;throw;}}
                if(dialog.Chosen!=null)ApplyOptions(dialog.Chosen);
            }
        }
        /// <summary>
        /// Does nothing while armed. Controls are set under applyingProfile so no change event
        /// saves a partial mix. The log warns when JTDX is running and the wait or call counts
        /// differ, because those counts must be prepared into JTDX again.
        /// </summary>
        private void ApplyOptions(AutoCqOptions options){
            if(engine.Armed)return;options.Validate();
            bool affectsPrepared=jtdxPresent&&(options.Wait73Periods!=engine.Options.Wait73Periods||options.CallAttempts!=engine.Options.CallAttempts);
            applyingProfile=true;
            try{
                engine.Options=options;
                waitPeriods.Value=options.Wait73Periods;callAttempts.Value=options.CallAttempts;runMinutes.Value=options.RunMinutes;cqAttempts.Value=options.CqAttemptsBeforeSearch;switchMinutes.Value=options.SwitchPeriodMinutes;queueMinutes.Value=options.QueueMinutes;searchEnabled.Checked=options.SearchEnabled;priorityAfter73.Checked=options.PriorityAfter73;monitor.Checked=options.MonitorEnabled;
            }finally{applyingProfile=false;}
            queueDirty=queueUiDirty=cqUiDirty=true;SaveOperatorState();UpdateUi();
            Log(affectsPrepared?"Профиль применён. Закройте JTDX, нажмите «1. Подготовить» и запустите JTDX со счётчиками профиля.":"Профиль настроек применён.");
        }
        /// <summary>
        /// Loads the table and the logbook, then lets the user add countries to the monitoring
        /// targets. The loadingTargets flag prevents a second load, and the result is dropped if a
        /// session was armed meanwhile.
        /// </summary>
        private void ChooseDxccFromLogbook(){
            if(loadingTargets)return;
            DxccCountries table=CountryTable();string file=PrimaryLogbook();
            string own=engine.Status==null?"":Callsign.Clean(engine.Status.DeCall);
            string band=engine.Status==null?null:JtdxAdif.Band(engine.Status.Frequency);
            loadingTargets=true;Log("Читаю историю для подбора целей DXCC…");
            ReadLogbook(file,delegate(LogbookHistory history,Exception error){
                Guard(delegate{
                    loadingTargets=false;if(engine.Armed)return;
                    if(error!=null)throw new IOException("Не удалось прочитать основной журнал. "+error.Message);
                    using(var dialog=new DxccTargetsDialog(table,history,engine.Options,own,band,LogbookName(file))){
                        if(dialog.ShowDialog(this)!=DialogResult.OK)return;
                        // New prefixes are appended to the existing targets, and duplicates are
                        // removed.
                        engine.Options.MonitorDxcc=engine.Options.MonitorDxcc.Concat(dialog.SelectedPrefixes).Distinct().ToArray();
                        queueDirty=cqUiDirty=true;SaveOperatorState();Log("Отмеченные страны добавлены в цели мониторинга.");
                    }
                });
            });
        }
        /// <summary>
        /// Shows the engine's explanation for the selected row; the country is null when the table
        /// is not loaded.
        /// </summary>
        private void ShowStationReason(){
            string call=SelectedCqCall();DateTime now=DateTime.UtcNow;
            DxccCountry country=dxcc==null?null:dxcc.Find(call);
            using(var dialog=new StationDecisionDialog(call,country,engine.ExplainCq(call,now),engine.Cqs.Find(call)))dialog.ShowDialog(this);
        }
        /// <summary>
        /// Keeps a snapshot of the finished session in preferences; in demo it is not written to
        /// disk, and save errors go only to the diagnostic log.
        /// </summary>
        private void SaveSessionSummary(OperatingSession session){
            preferences.LastSession=session.Snapshot();
            if(demo)return;
            try{preferenceStore.Save(preferences);}catch(IOException){DiagnosticEvent("Не удалось сохранить итоги сеанса.");}catch(UnauthorizedAccessException){DiagnosticEvent("Не удалось сохранить итоги сеанса.");}
        }
        /// <summary>
        /// Uses the running session or else the last saved one. The logbook is read after the
        /// dialog appears and fills it only if the dialog is still open.
        /// </summary>
        private void ShowSessionSummary(){
            OperatingSession session=engine.Session??preferences.LastSession;
            if(session==null)throw new InvalidOperationException("Запустите автомат или мониторинг, чтобы появились итоги сеанса.");
            string file=PrimaryLogbook();
            using(var dialog=new SessionSummaryDialog(session.Snapshot())){
                dialog.Shown+=delegate{ReadLogbook(file,delegate(LogbookHistory history,Exception error){if(!dialog.IsDisposed)dialog.Fill(history,LogbookName(file),error);});};
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// A small six-country table parsed from text lines, so demo mode needs no cty.dat file.
        /// </summary>
        private static DxccCountries DemoCountryTable(){
            return DxccCountries.Parse(new string[]{"США: 05: 08: NA: 37: 91: 5: K:","    K,W,N,AA;","Япония: 25: 45: AS: 36: -138: -9: JA:","    JA,JE,JF;","Германия: 14: 28: EU: 52: -10: -1: DL:","    DA,DL;","Бразилия: 11: 15: SA: -10: 48: 3: PY:","    PP,PY;","Чили: 12: 14: SA: -34: 71: 4: CE:","    CA,CE;","Новая Зеландия: 32: 60: OC: -41: -174: -12: ZL:","    ZL;"});
        }
        /// <summary>
        /// Demo history with one FT8 and one SSB contact on 20m, matching the demo stations.
        /// </summary>
        private static LogbookHistory DemoLogbook(){
            return new LogbookHistory(@"C:\Radio\Log\Example.lhx2",new List<LogbookQso>{new LogbookQso{Call="W2ABC",Band="20m",Mode="FT8",EndedUtc=DemoStart.AddMinutes(2)},new LogbookQso{Call="DL1AAA",Band="20m",Mode="SSB"}});
        }
        /// <summary>
        /// Builds each operator tool dialog prefilled with demo data: logbook source, profiles,
        /// DXCC targets, station reason and a filled session summary.
        /// </summary>
        private Form[] OperatorToolsDemoForms(){
            DxccCountries table=DemoCountryTable();LogbookHistory history=DemoLogbook();
            var finished=new OperatingSession{StartedUtc=DemoStart,StoppedUtc=DemoStart.AddMinutes(20),Band="20m",Mode="FT8",Monitoring=true,StopReason="Время вышло. Мониторинг завершён, JTDX на приёме.",Contacts=new List<SessionContact>{new SessionContact{Call="W2ABC",LoggedUtc=DemoStart.AddMinutes(2),ConfirmedUtc=DemoStart.AddMinutes(2.5)},new SessionContact{Call="PY2XYZ",LoggedUtc=DemoStart.AddMinutes(10),MissingUtc=DemoStart.AddMinutes(11)}}};
            var summary=new SessionSummaryDialog(finished);summary.Fill(history,"LogHX",null);
            var profiles=new List<OperatorProfile>{new OperatorProfile{Name="40 м вечером",Options=new AutoCqOptions{RunMinutes=40}},new OperatorProfile{Name="Поиск для диплома",Options=new AutoCqOptions{MonitorEnabled=true,MonitorDxcc=new[]{"JA","PY"}}}};
            var targets=new DxccTargetsDialog(table,history,profiles[1].Options,"","20m","LogHX");targets.SelectDemoCountry();
            return new Form[]{new LogbookSourceDialog("",history.Path,"LogHX"),new ProfilesDialog(profiles,profiles[0].Options,true),targets,new StationDecisionDialog("JA1AAA",table.Find("JA1AAA"),"Пауза после вызова. После её окончания AutoCQ ждёт свежее сообщение.",new CqStation{Decode=new DecodedMessage{Message="CQ JA1AAA PM95"},HeardUtc=DemoStart}),summary};
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows Forms, the UDP port 2247 and the environment are shared, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JtdxAutoCq
{
    /// <summary>
    /// Drives the program's windows the way a user does: finds controls by text, clicks them,
    /// pumps the message loop, and answers modal windows from a helper thread.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// A fresh folder for LocalApplicationData ($XDG_DATA_HOME under Mono), so the JTDX profile
        /// and the state folder of each test start empty.
        /// </summary>
        internal static string NewHome()
        {
            string home = Path.Combine(Path.GetTempPath(), "autocq-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            return home;
        }

        /// <summary>
        /// Answers a window that the test thread is about to show, modal ones included: a timer
        /// on the test's own thread looks for it, so its message loop runs act.
        /// </summary>
        internal static void WhenShown(Func<Form, bool> match, Action<Form> act)
        {
            int test = generation;
            var timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += delegate
            {
                Form form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f));
                if (test != generation || form != null) timer.Dispose();
                if (test == generation && form != null) act(form);
            };
            timer.Start();
        }

        internal static void Pump(Func<bool> until, int milliseconds = 15000)
        {
            var clock = Stopwatch.StartNew();
            while (!until() && clock.ElapsedMilliseconds < milliseconds) { Application.DoEvents(); Thread.Sleep(20); }
        }

        internal static T Find<T>(Control root, Func<T, bool> match = null) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                if (child is T && (match == null || match((T)child))) return (T)child;
                T inner = Find(child, match);
                if (inner != null) return inner;
            }
            return null;
        }

        internal static void Click(Control root, string text) { Find<Button>(root, b => b.Text == text).PerformClick(); }

        internal static object Get(object target, string name)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return field.GetValue(target);
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        /// <summary>
        /// Runs one of the window's own handlers, as its button or menu item does.
        /// </summary>
        internal static void Call(object target, string method, params object[] args)
        {
            try { target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args); }
            catch (TargetInvocationException error) { throw error.InnerException; }
        }

        /// <summary>
        /// Closes what a test left open, so the next one can bind port 2247 again.
        /// </summary>
        internal static void CloseAll()
        {
            generation++;
            foreach (Form form in Application.OpenForms.Cast<Form>().ToArray()) form.Close();
        }

        /// <summary>
        /// Each test's windows are answered only by that test's WhenShown calls.
        /// </summary>
        private static volatile int generation;

        internal static AutoCqEngine Engine(MainForm form) { return (AutoCqEngine)Get(form, "engine"); }

        /// <summary>
        /// Shows a main window in demo mode, or in normal mode with a fresh home.
        /// </summary>
        internal static MainForm Show(bool demo, string jtdx = "/tmp/JTDX64/bin/jtdx.exe")
        {
            var form = new MainForm(demo, jtdx);
            form.Show();
            Application.DoEvents();
            return form;
        }
    }

    /// <summary>
    /// Datagrams as JTDX sends them, written with the program's own QtWriter.
    /// </summary>
    internal static class Jtdx
    {
        internal static byte[] Heartbeat(string version = "2.2.160-32A-rc10")
        {
            using (var w = new QtWriter(0, "JTDX", 2)) { w.U32(2); w.Text(version); w.Text(""); return w.Bytes(); }
        }

        internal static byte[] Status(string dx = "", bool txEnabled = false, bool transmitting = false, bool txFirst = true, ulong frequency = 14074000)
        {
            using (var w = new QtWriter(1, "JTDX", 2))
            {
                w.U64(frequency); w.Text("FT8"); w.Text(dx); w.Text(""); w.Text("FT8"); w.Bool(txEnabled); w.Bool(transmitting); w.Bool(false);
                w.U32(1500); w.U32(1500); w.Text("K1ABC"); w.Text("FN42"); w.Text(""); w.Bool(false); w.Text(""); w.Bool(false); w.Bool(txFirst);
                return w.Bytes();
            }
        }

        internal static byte[] Decode(string message, DateTime heard, bool isNew = true)
        {
            using (var w = new QtWriter(2, "JTDX", 2))
            {
                w.Bool(isNew); w.U32((uint)heard.TimeOfDay.TotalMilliseconds); w.U32(unchecked((uint)-10)); w.Double(0.1); w.U32(1200);
                w.Text("~"); w.Text(message); w.Bool(false); w.Bool(false);
                return w.Bytes();
            }
        }

        /// <summary>
        /// The start of the 15 s period before now, when a decode of it arrives.
        /// </summary>
        internal static DateTime LastPeriod(DateTime now) { return new DateTime(now.Ticks / TimeSpan.TicksPerSecond / 15 * 15 * TimeSpan.TicksPerSecond, DateTimeKind.Utc).AddSeconds(-15); }

        internal static DecodedMessage Message(string message, DateTime heard, bool isNew = true)
        {
            return new DecodedMessage { IsNew = isNew, Milliseconds = (uint)heard.TimeOfDay.TotalMilliseconds, Snr = -10, DeltaTime = 0.1, DeltaFrequency = 1200, Mode = "~", Message = message };
        }

        internal static RadioStatus State(string dx = "", bool txEnabled = false, bool transmitting = false, bool txFirst = true)
        {
            return new RadioStatus { Frequency = 14074000, Mode = "FT8", DxCall = dx, DeCall = "K1ABC", TxEnabled = txEnabled, Transmitting = transmitting, TxFirst = txFirst };
        }

        /// <summary>
        /// A process named jtdx, as JtdxPatcher.IsRunning and MainForm look for it: a copy of sleep.
        /// It ends when disposed.
        /// </summary>
        internal sealed class FakeProcess : IDisposable
        {
            private readonly Process process;
            private bool ended;
            internal FakeProcess()
            {
                string jtdx = Path.Combine(Path.GetTempPath(), "autocq-fake-" + Guid.NewGuid().ToString("N"), "jtdx");
                Directory.CreateDirectory(Path.GetDirectoryName(jtdx));
                File.Copy("/bin/sleep", jtdx);
                process = Process.Start(jtdx, "120");
                Ui.Pump(JtdxPatcher.IsRunning, 5000);
            }
            public void Dispose() { if (ended) return; ended = true; if (!process.HasExited) process.Kill(); process.WaitForExit(); process.Dispose(); }
        }

        /// <summary>
        /// A JTDX profile with the logger endpoint 127.0.0.1:2237, as JTDX keeps it.
        /// </summary>
        internal static string Profile(string home)
        {
            string profile = Path.Combine(home, "JTDX");
            Directory.CreateDirectory(profile);
            File.WriteAllLines(Path.Combine(profile, "JTDX.ini"), new[] { "[Configuration]", "UDPServer=127.0.0.1", "UDPServerPort=2237", "CQdirection= dx ", "", "[Common]", "SingleShotQSO=true" });
            return Path.Combine(profile, "JTDX.ini");
        }
    }
}

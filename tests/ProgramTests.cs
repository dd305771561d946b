using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JtdxAutoCq
{
    public class ProgramTests : IDisposable
    {
        public void Dispose() { Ui.CloseAll(); }

        /// <summary>
        /// Program.Main on its own UI thread, as the executable starts it.
        /// </summary>
        private static Thread Start(params string[] args)
        {
            // Mono posts every background worker's completion through one hidden control, made
            // where the synchronization context is first used: here, not on Main's short-lived thread.
            GC.KeepAlive(new WindowsFormsSynchronizationContext());
            MethodInfo main = typeof(MainForm).Assembly.GetType("JtdxAutoCq.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var thread = new Thread(() => main.Invoke(null, new object[] { args }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>
        /// Waits on this thread for a window that Main's thread shows.
        /// </summary>
        private static Form Opened(Func<Form, bool> match)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 20000)
            {
                Form form = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && f.IsHandleCreated && match(f));
                if (form != null) return form;
                Thread.Sleep(50);
            }
            return null;
        }

        /// <summary>
        /// Runs Main and closes the message box it shows; returns the message.
        /// </summary>
        private static string Message(params string[] args)
        {
            Thread main = Start(args);
            Form box = Opened(f => f.GetType().Name == "MessageBoxForm");
            string text = (string)Ui.Get(box, "msgbox_text");
            box.Invoke(new Action(box.Close));
            Assert.True(main.Join(20000));
            return text;
        }

        [Fact] // Job 1: normal start opens the main window once per session; --jtdx needs a path.
        public void NormalStartOpensOneWindowAndRefusesJtdxWithoutPath()
        {
            Ui.NewHome();
            Assert.Equal("После --jtdx укажите путь к файлу jtdx.exe.", Message("--jtdx"));

            Thread first = Start("--jtdx", "/tmp/JTDX64/bin/jtdx.exe");
            Form main = Opened(f => f is MainForm);
            Assert.Equal("AutoCQ · ZENVERA 0.9.16 — JTDX", main.Text);
            Assert.Equal("Модуль JTDX AutoCQ уже запущен.", Message());
            main.Invoke(new Action(main.Close));
            Assert.True(first.Join(20000));
        }

        [Fact] // Job 2: --demo opens the demo window, which runs without a radio.
        public void DemoStartOpensTheDemoWindow()
        {
            Thread demo = Start("--demo");
            Form main = Opened(f => f is MainForm);
            Assert.EndsWith("[ДЕМО]", main.Text);
            Assert.Equal("Демонстрация без радио", Ui.Find<Label>(main, l => l.Text.StartsWith("Демонстрация")).Text);
            main.Invoke(new Action(main.Close));
            Assert.True(demo.Join(20000));
        }

        [Fact] // Job 3: --restore-settings puts back the JTDX.ini values that preparation saved.
        public void RestoreSettingsPutsBackThePreparedValues()
        {
            string ini = Jtdx.Profile(Ui.NewHome());
            new SettingsManager().Prepare();
            Assert.Contains("UDPServerPort=2247", File.ReadAllLines(ini));
            Assert.Equal("Прежние настройки восстановлены.", Message("--restore-settings"));
            Assert.Contains("UDPServerPort=2237", File.ReadAllLines(ini));
            Assert.Null(new SettingsManager().Record);
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JtdxAutoCq
{
    public class ProgramTests
    {
        /// <summary>
        /// Program.Main on its own UI thread, as the executable starts it.
        /// </summary>
        private static Thread Start(params string[] args)
        {
            MethodInfo main = typeof(MainForm).Assembly.GetType("JtdxAutoCq.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            var thread = new Thread(() => main.Invoke(null, new object[] { args }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        private static Form Opened(Func<Form, bool> match)
        {
            Form found = null;
            var shown = new ManualResetEventSlim();
            Ui.WhenShown(match, f => { found = f; shown.Set(); });
            shown.Wait(20000);
            return found;
        }

        [Fact] // Job 1: normal start opens the main window once per session; --jtdx needs a path.
        public void NormalStartOpensOneWindowAndRefusesJtdxWithoutPath()
        {
            Ui.NewHome();
            Func<string> refusal = Ui.NextMessage();
            Assert.True(Start("--jtdx").Join(20000));
            Assert.Equal("После --jtdx укажите путь к файлу jtdx.exe.", refusal());

            Thread first = Start("--jtdx", "/tmp/JTDX64/bin/jtdx.exe");
            Form main = Opened(f => f is MainForm);
            Assert.Equal("AutoCQ · ZENVERA 0.9.16 — JTDX", main.Text);
            Func<string> second = Ui.NextMessage();
            Assert.True(Start().Join(20000));
            Assert.Equal("Модуль JTDX AutoCQ уже запущен.", second());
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
            Func<string> message = Ui.NextMessage();
            Assert.True(Start("--restore-settings").Join(20000));
            Assert.Equal("Прежние настройки восстановлены.", message());
            Assert.Contains("UDPServerPort=2237", File.ReadAllLines(ini));
            Assert.Null(new SettingsManager().Record);
        }
    }
}

/*
 * A modal setup form where the user picks jtdx.exe and starts the preparation. RunPreparation
 * checks the chosen path, then runs NativeInstaller.Prepare on a BackgroundWorker while locking
 * the controls and blocking close. The completion handler runs on the UI thread and either shows
 * the error and unlocks for a retry, or marks the done button so that the dialog returns OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace JtdxAutoCq
{
    public sealed class SetupDialog : Form
    {
        private readonly TextBox path = new TextBox();
        private readonly Label notice = new Label();
        private readonly Button prepare = new Button();
        private readonly Button done = new Button();
        private readonly Button choose = new Button();
        private readonly ProgressBar progress = new ProgressBar();
        private bool busy;
        /// <summary>
        /// Path.GetFullPath can throw on an empty or malformed path; RunPreparation catches that
        /// and shows the message.
        /// </summary>
        public string SelectedPath { get { return Path.GetFullPath(path.Text.Trim()); } }

        public SetupDialog(string initialPath)
        {
            Text = "Подготовка JTDX — AutoCQ · ZENVERA"; Font = new Font("Segoe UI", 10f); AutoScaleMode = AutoScaleMode.Dpi;
            BrandUi.ApplyIcon(this);
            ClientSize = new Size(650, 355); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(238, 243, 248);
            var heading = new Label { Text = "Подключим AutoCQ к JTDX", Font = new Font("Segoe UI Semibold", 16f), AutoSize = true };
            heading.SetBounds(22, 20, 500, 30); Controls.Add(heading);
            var guide = new Label { Text = "Закройте JTDX, нажмите «Выбрать файл» и укажите установленный jtdx.exe." };
            guide.SetBounds(22, 68, 500, 40); Controls.Add(guide);
            // The text box is hidden and disabled, so only the initial path or the file dialog
            // sets it.
            path.Text = initialPath; path.Visible = false; path.Enabled = false; path.SetBounds(22, 137, 480, 29); Controls.Add(path);
            choose.Text = "Выбрать файл…"; choose.SetBounds(22, 121, 180, 44); Controls.Add(choose);
            choose.Click += delegate
            {
                using (var dialog = new OpenFileDialog { Title = "Выберите установленный jtdx.exe", Filter = "Программа JTDX (jtdx.exe)|jtdx.exe", CheckFileExists = true })
                    if (dialog.ShowDialog(this) == DialogResult.OK) path.Text = dialog.FileName;
            };
            notice.Text = "Возьмите готовую сборку JTDX 64 бита, обязательно с номером 2.2.160-32A-rc10. Ваши настройки и журнал останутся на месте.";
            notice.SetBounds(22, 172, 500, 66); Controls.Add(notice);
            var download = BrandUi.Link("Страница загрузки", "https://zenvera.com/ru/read/5/");
            download.SetBounds(22, 247, 218, 23); Controls.Add(download);
            var website = BrandUi.Link("zenvera.com", "https://zenvera.com/");
            website.Font = new Font("Segoe UI", 9f); website.TextAlign = ContentAlignment.MiddleCenter; website.SetBounds(250, 282, 150, 39); Controls.Add(website);
            progress.SetBounds(22, 250, 606, 8); progress.Visible = false; Controls.Add(progress);
            prepare.Text = "Проверить и подготовить"; prepare.SetBounds(22, 282, 218, 39); prepare.BackColor = Color.FromArgb(0, 100, 91); prepare.ForeColor = Color.White; prepare.FlatStyle = FlatStyle.Flat; Controls.Add(prepare);
            done.Text = "Отмена"; done.SetBounds(482, 282, 146, 39); Controls.Add(done);
            // Tag is set only after a successful preparation, so this button returns Cancel until
            // then.
            done.Click += delegate { DialogResult = done.Tag == null ? DialogResult.Cancel : DialogResult.OK; };
            prepare.Click += delegate { RunPreparation(); };
            // While the worker runs, closing is refused, so Prepare is never left running behind a
            // closed dialog.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        }

        private void RunPreparation()
        {
            string file;
            // Anything other than an existing file named jtdx.exe, in any letter case, is rejected
            // before work starts.
            try { file = SelectedPath; if (!File.Exists(file) || !Path.GetFileName(file).Equals("jtdx.exe", StringComparison.OrdinalIgnoreCase)) throw new IOException("Нажмите «Выбрать файл» и укажите установленный jtdx.exe."); }
            catch (Exception error) { notice.Text = error.Message; return; }
            busy = true; prepare.Enabled = choose.Enabled = path.Enabled = done.Enabled = false; progress.Style = ProgressBarStyle.Marquee; progress.Visible = true;
            notice.Text = "Проверяю сборку и готовлю JTDX. Если Windows запросит разрешение, подтвердите его.";
            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate { NativeInstaller.Prepare(file); };
            worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                busy = false;
                // The busy flag is cleared before this check, but a disposed form gets no control
                // updates.
                if (IsDisposed) { worker.Dispose(); return; }
                progress.Visible = false; done.Enabled = true;
                if (e.Error != null)
                {
                    // A declined elevation prompt reaches here as Win32Exception; any other error
                    // shows its own message.
                    notice.Text = e.Error is System.ComponentModel.Win32Exception ? "Разрешение Windows отменено. Можно повторить подготовку." : e.Error.Message;
                    prepare.Enabled = choose.Enabled = path.Enabled = true;
                }
                else
                {
                    notice.ForeColor = Color.FromArgb(0, 100, 91);
                    notice.Text = "Готово! Вернитесь в AutoCQ и продолжите подготовку подключения.";
                    // Button text and Tag both switch, so the next click closes the dialog with
                    // OK.
                    done.Text = "Продолжить"; done.Tag = true;
                }
                worker.Dispose();
            };
            worker.RunWorkerAsync();
        }
    }
}

/*
 * Shows an About window with brand links, and rewrites the radio program's JTDX.ini so that it
 * sends UDP to a local listening port, then undoes that later. IniFile edits the ini's lines in
 * memory and leaves every untouched line as it was. SettingsManager.Prepare records each key's
 * prior value in a ConnectionRecord and saves that record as XML in the state directory before it
 * writes the changed ini. A non-null Record, loaded from that XML at construction, marks the
 * profile as prepared. Restore uses the record to put values back, then deletes it. Both the ini
 * and the record are written to a temporary file first, which then replaces or is moved onto the
 * target.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace JtdxAutoCq {
internal static class BrandUi {
   /// <summary>
   /// Loads the embedded "AutoCQ.ico". If the resource is absent, the form keeps its default icon.
   /// The clone outlives both using blocks and is disposed together with the form.
   /// </summary>
   public static void ApplyIcon(Form form) {
      using (Stream stream = typeof(AppBrand).Assembly.GetManifestResourceStream("AutoCQ.ico")) {
         if (stream == null) return;
         using (Icon original = new Icon(stream)) {
            Icon icon = (Icon)original.Clone();
            form.Icon = icon;
            form.Disposed += delegate { icon.Dispose(); };
         }
      }
   }
   public static LinkLabel Link(string text, string address) {
      // AutoSize is off, so every caller must size the link with SetBounds.
      LinkLabel link = new LinkLabel {
         Text = text,
         LinkColor = Color.FromArgb(0, 100, 91),
         ActiveLinkColor = Color.FromArgb(0, 130, 112),
         VisitedLinkColor = Color.FromArgb(0, 100, 91),
         LinkBehavior = LinkBehavior.HoverUnderline,
         AutoSize = false
      };
      link.LinkClicked += delegate {
         try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
         catch (Exception exception) {
            // Only a Win32Exception or an InvalidOperationException from the shell launch is shown
            // to the user as a message with the address. Any other exception propagates.
            if (!(exception is System.ComponentModel.Win32Exception) && !(exception is InvalidOperationException)) throw;
            MessageBox.Show(link.FindForm(), "Не удалось открыть ссылку. Адрес: " + address, "AutoCQ · ZENVERA", MessageBoxButtons.OK, MessageBoxIcon.Information);
         }
      };
      return link;
   }
}
public sealed class AboutDialog : Form {
   public AboutDialog(string version) {
      Text = "О программе — AutoCQ · ZENVERA"; Font = new Font("Segoe UI", 10); AutoScaleMode = AutoScaleMode.Dpi;
      ClientSize = new Size(600, 430); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
      StartPosition = FormStartPosition.CenterParent; BackColor = Color.FromArgb(238, 243, 248); ForeColor = Color.FromArgb(21, 38, 58);
      BrandUi.ApplyIcon(this);
      Panel header = new Panel { BackColor = Color.FromArgb(17, 31, 53) };
      header.SetBounds(0, 0, 600, 120); Controls.Add(header);
      // Icon is whatever ApplyIcon set, or the default form icon if the resource was missing. The
      // bitmap is a separate object, so it is disposed with the dialog.
      Bitmap image = Icon.ToBitmap();
      PictureBox logo = new PictureBox { Image = image, SizeMode = PictureBoxSizeMode.Zoom };
      logo.SetBounds(24, 28, 60, 60); header.Controls.Add(logo);
      Disposed += delegate { image.Dispose(); };
      Label product = new Label { Text = "AutoCQ", Font = new Font("Segoe UI Semibold", 27), ForeColor = Color.White };
      product.SetBounds(103, 17, 465, 49); header.Controls.Add(product);
      Label presenter = new Label { Text = "Разработано ZENVERA", Font = new Font("Segoe UI Semibold", 13), ForeColor = Color.FromArgb(112, 239, 212) };
      presenter.SetBounds(106, 72, 455, 30); header.Controls.Add(presenter);
      Label versionLabel = new Label { Text = "Версия " + version, Font = new Font("Segoe UI Semibold", 12) };
      versionLabel.SetBounds(26, 142, 546, 28); Controls.Add(versionLabel);
      Label description = new Label {
         Text = "AutoCQ помогает JTDX продолжать работу после каждой связи.\r\nFT8 и FT4 · таймер · очередь вызовов · мониторинг целей."
      };
      description.SetBounds(26, 185, 548, 54); Controls.Add(description);
      Label author = new Label { Text = "Автор и разработчик: ZENVERA" };
      author.SetBounds(26, 250, 548, 26); Controls.Add(author);
      LinkLabel site = BrandUi.Link("zenvera.com", "https://zenvera.com/"); site.Font = new Font("Segoe UI Semibold", 13);
      site.SetBounds(26, 286, 548, 31); Controls.Add(site);
      LinkLabel details = BrandUi.Link("О модуле и установке", "https://zenvera.com/ru/read/5/");
      details.SetBounds(26, 332, 230, 26); Controls.Add(details);
      LinkLabel github = BrandUi.Link("Исходники и выпуски на GitHub", "https://github.com/zenvera/jtdx-autocq");
      github.SetBounds(280, 332, 294, 26); Controls.Add(github);
      Label copyright = new Label { Text = "AutoCQ © 2026 ZENVERA", ForeColor = Color.FromArgb(79, 96, 112), Font = new Font("Segoe UI", 9) };
      copyright.SetBounds(26, 386, 362, 25); Controls.Add(copyright);
      Button ok = new Button { Text = "Закрыть", DialogResult = DialogResult.OK, BackColor = Color.FromArgb(0, 100, 91), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
      // One button serves as both Accept and Cancel, so Enter and Esc both close the dialog with
      // DialogResult.OK.
      ok.SetBounds(428, 379, 146, 34); Controls.Add(ok); CancelButton = AcceptButton = ok;
   }
}
/// <summary>
/// One ini entry changed by Prepare. Original is null when Existed is false, and Restore then
/// deletes the key instead of writing a value. Applied is the exact text written, compared later to
/// detect user edits.
/// </summary>
public sealed class SavedValue {
   public string Section, Key, Original, Applied; public bool Existed;
}
public sealed class ConnectionRecord {
   public string Host; public int Port; public List<SavedValue> Values = new List<SavedValue>();
}
public sealed class IniFile { // сохраняет остальное содержимое файла
   private readonly List<string> lines;
   public IniFile(string path) { lines = new List<string>(File.ReadAllLines(path)); }
   /// <summary>
   /// Tracks the current section while scanning the lines. Keys above the first header belong to
   /// section "". Returns the first trimmed line in the section that starts with key plus "="
   /// (ordinal, case-sensitive), or -1 if there is none.
   /// </summary>
   private int Find(string section, string key) {
      string current = "";
      for (int i = 0; i < lines.Count; i++) {
         string line = lines[i].Trim();
         if (line.StartsWith("[") && line.EndsWith("]")) current = line.Substring(1, line.Length - 2);
         if (current == section && line.StartsWith(key + "=", StringComparison.Ordinal)) return i;
      }
      return -1;
   }
   public string Get(string section, string key, string fallback) {
      // The value is everything after the first '=' of the raw line, with no trimming, so
      // "Port=2237 " yields "2237 ".
      int i = Find(section, key); return i < 0 ? fallback : lines[i].Substring(lines[i].IndexOf('=') + 1);
   }
   public void Put(string section, string key, string value) {
      int i = Find(section, key);
      // A null value deletes an existing key and is ignored for a missing key. A new key goes
      // directly under the section header, or under a new section appended after a blank line.
      if (i >= 0) { if (value == null) lines.RemoveAt(i); else lines[i] = key + "=" + value; return; }
      if (value == null) return;
      int header = lines.FindIndex(line => line.Trim() == "[" + section + "]");
      if (header < 0) { lines.Add(""); lines.Add("[" + section + "]"); lines.Add(key + "=" + value); }
      else lines.Insert(header + 1, key + "=" + value);
   }
   public void Save(string path) {
      string temporary = path + ".autocq.tmp";
      // Written without a BOM. File.Replace needs the destination to exist already.
      File.WriteAllLines(temporary, lines, new UTF8Encoding(false)); File.Replace(temporary, path, null);
   }
}
public sealed class SettingsManager {
   public const int ListenPort = 2247;
   public readonly string Profile, StateDirectory;
   public string IniPath { get { return Path.Combine(Profile, "JTDX.ini"); } }
   private string RecordPath { get { return Path.Combine(StateDirectory, "connection.xml"); } }
   public ConnectionRecord Record { get; private set; }
   public SettingsManager() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JTDX"),
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JtdxAutoCQ")) {}
   public SettingsManager(string profile, string stateDirectory) {
      Profile = profile; StateDirectory = stateDirectory;
      // A record file left by an earlier Prepare means the profile is still prepared.
      if (File.Exists(RecordPath)) using (FileStream stream = File.OpenRead(RecordPath))
         Record = (ConnectionRecord)new XmlSerializer(typeof(ConnectionRecord)).Deserialize(stream);
   }
   private void SaveRecord() {
      Directory.CreateDirectory(StateDirectory); string temporary = RecordPath + ".tmp";
      using (FileStream stream = File.Create(temporary)) new XmlSerializer(typeof(ConnectionRecord)).Serialize(stream, Record);
      // File.Replace fails when the destination is missing, so the first save moves the temporary
      // file instead.
      if (File.Exists(RecordPath)) File.Replace(temporary, RecordPath, null); else File.Move(temporary, RecordPath);
   }
   public void Prepare() { Prepare(new AutoCqOptions()); }
   public void Prepare(AutoCqOptions options) {
      options.Validate();
      if (!File.Exists(IniPath)) throw new IOException("Не найден профиль " + IniPath);
      IniFile ini = new IniFile(IniPath);
      if (Record != null) {
         // If the UDP target no longer matches this program's port, the recorded originals may no
         // longer describe the file, so the method refuses to continue.
         if (ini.Get("Configuration", "UDPServer", "") != "127.0.0.1" ||
            ini.Get("Configuration", "UDPServerPort", "") != ListenPort.ToString())
            throw new InvalidOperationException("Настройки UDP были изменены. Сначала восстановите прежнее подключение кнопкой ниже.");
         // These keys are not in the current value table. A record that contains any of them is
         // fully restored, the ini is reread, and execution falls through to a fresh preparation.
         if (Record.Values.Any(v => v.Key == "AutoErase" || v.Key == "BypassAllTextFilters" || v.Key == "CallMode" ||
            v.Key == "CallPriorityCQ" || v.Key == "SingleShotQSO" || v.Key == "PromptToLog")) {
            Restore(); ini = new IniFile(IniPath);
         } else {
            // On an already prepared profile, only the counters are refreshed. SingleShotQSO is
            // forced without being recorded, so Restore never reverts it.
            if (ini.Get("Common", "SingleShotQSO", "") != "false") ini.Put("Common", "SingleShotQSO", "false");
            UpdatePreparedValue(ini, "SeqAnswerCQCounterValue", options.CallAttempts);
            UpdatePreparedValue(ini, "SeqAnswerInCallCounterValue", options.CallAttempts);
            UpdatePreparedValue(ini, "SeqSentRReportCounterValue", options.CallAttempts);
            UpdatePreparedValue(ini, "SeqSentRR7373CounterValue", Math.Min(5, options.Wait73Periods));
            SaveRecord(); ini.Save(IniPath);
            return;
         }
      }
      ConnectionRecord record = new ConnectionRecord();
      record.Host = ini.Get("Configuration", "UDPServer", "127.0.0.1");
      record.Port = int.Parse(ini.Get("Configuration", "UDPServerPort", "2237"));
      // If the port is already ListenPort, recording it as the original would make Restore point
      // the program back at itself.
      if (record.Port == ListenPort) throw new InvalidOperationException("Порт " + ListenPort + " уже указан в JTDX. Выберите прежний порт журнала перед подключением.");
      string[,] values = {
         {"Configuration","UDPServer","127.0.0.1"}, {"Configuration","UDPServerPort",ListenPort.ToString()},
         {"Configuration","AcceptUDPRequests","true"}, {"Configuration","WriteDecodedDebugALLTXT","true"},
         {"Configuration","AutoQSOLogging","true"}, {"Configuration","udpWindowToFront","false"}, {"Configuration","udpWindowRestore","false"},
         {"Common","AutoSequence","true"}, {"Common","QuickCall","true"}, {"Common","AcceptUDPReplyMessages","3"},
         {"Configuration","StrictDirectionalCQ","true"}, {"Configuration","SeqAnswerCQCount","true"},
         {"Configuration","SeqAnswerCQCounterValue",options.CallAttempts.ToString()},
         {"Configuration","SeqAnswerInCallCount","true"},
         {"Configuration","SeqAnswerInCallCounterValue",options.CallAttempts.ToString()},
         {"Configuration","SeqSentRReportCount","true"},
         {"Configuration","SeqSentRReportCounterValue",options.CallAttempts.ToString()},
         {"Configuration","SeqSentRR7373Count","true"},
         {"Configuration","SeqSentRR7373CounterValue",Math.Min(5, options.Wait73Periods).ToString()}
      };
      for (int i = 0; i < values.GetLength(0); i++) {
         // Each original value is read before Put overwrites it, so the record holds the
         // pre-change state.
         string original = ini.Get(values[i, 0], values[i, 1], null);
         record.Values.Add(new SavedValue { Section = values[i, 0], Key = values[i, 1], Original = original, Existed = original != null, Applied = values[i, 2] });
         ini.Put(values[i, 0], values[i, 1], values[i, 2]);
      }
      ini.Put("Common", "SingleShotQSO", "false");
      Directory.CreateDirectory(StateDirectory);
      // The ini has not been saved yet, so this copy is the untouched file on disk. Milliseconds
      // in the name keep repeated runs from colliding, because File.Copy does not overwrite an
      // existing file.
      File.Copy(IniPath, Path.Combine(StateDirectory, "JTDX-before-" + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".ini"));
      // The record is saved before the ini, so a changed ini never exists without its undo data.
      // If the ini save fails, the record is dropped again and the error is rethrown.
      Record = record; SaveRecord();
      try { ini.Save(IniPath); }
      catch { Record = null; File.Delete(RecordPath); throw; }
   }
   private void UpdatePreparedValue(IniFile ini, string key, int value) {
      // Reuses the recorded entry so that its original value survives. A key missing from the
      // record adopts whatever the ini holds now as its original.
      SavedValue saved = Record.Values.FirstOrDefault(v => v.Section == "Configuration" && v.Key == key);
      if (saved == null) {
         string original = ini.Get("Configuration", key, null);
         saved = new SavedValue { Section = "Configuration", Key = key, Original = original, Existed = original != null };
         Record.Values.Add(saved);
      }
      saved.Applied = value.ToString(); ini.Put("Configuration", key, saved.Applied);
   }
   public void Restore() { // прежнее значение возвращается, только если значение AutoCQ не изменено
      if (Record == null) return;
      IniFile ini = new IniFile(IniPath);
      // The UDP keys are reverted only while both still point at this program. If the user changed
      // either one, both are left alone.
      bool added = ini.Get("Configuration", "UDPServer", "") == "127.0.0.1" && ini.Get("Configuration", "UDPServerPort", "") == ListenPort.ToString();
      foreach (SavedValue value in Record.Values) {
         bool sensitive = value.Key == "UDPServer" || value.Key == "UDPServerPort";
         // Example: Prepare applied "3" and the user later set "4", so the key stays "4".
         if (!sensitive || added) if (ini.Get(value.Section, value.Key, null) == value.Applied)
            ini.Put(value.Section, value.Key, value.Existed ? value.Original : null);
      }
      // The ini is saved before the record is deleted, so a failed save leaves the record
      // available for a later Restore.
      ini.Save(IniPath); File.Delete(RecordPath); Record = null;
   }
   public string Direction() {
      // Example: " eu " becomes "EU" and is returned. "DX1" or an empty value returns "".
      string value = new IniFile(IniPath).Get("Configuration", "CQdirection", "").Trim().ToUpperInvariant();
      return value.Length == 2 && value.All(c => c >= 'A' && c <= 'Z') ? value : "";
   }
}
}

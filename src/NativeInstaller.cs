/*
 * Finds the installed jtdx.exe and prepares it with the patch logic in JtdxPatcher. FindJtdx tries
 * the preferred path, the default path, the two Program Files folders, then JTDX entries under the
 * Uninstall registry keys; if none exists, it returns the default path. Prepare first patches
 * in-process and elevates only when that is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace JtdxAutoCq
{
    public static class NativeInstaller
    {
        public static string FindJtdx(string preferred)
        {
            foreach (var candidate in new[] { preferred, MainForm.DefaultJtdxPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "JTDX\\bin\\jtdx.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "JTDX64\\bin\\jtdx.exe") })
                if (!string.IsNullOrEmpty(candidate) && File.Exists(candidate)) return Path.GetFullPath(candidate);
            // Both user and machine hives are searched in both 64- and 32-bit registry views; a
            // hive that denies access is skipped.
            foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
                foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
                    try
                    {
                        using (var root = RegistryKey.OpenBaseKey(hive, view))
                        using (var apps = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                        {
                            if (apps == null) continue;
                            foreach (var name in apps.GetSubKeyNames())
                            using (var app = apps.OpenSubKey(name))
                            {
                                if (app == null) continue;
                                // Convert.ToString turns a missing value into an empty string, so
                                // keys without a name or location are skipped rather than
                                // throwing.
                                var program = Convert.ToString(app.GetValue("DisplayName"));
                                var location = Convert.ToString(app.GetValue("InstallLocation"));
                                if (program.IndexOf("JTDX", StringComparison.OrdinalIgnoreCase) < 0 || location.Length == 0) continue;
                                foreach (var relative in new[] { "bin\\jtdx.exe", "jtdx.exe" })
                                {
                                    var candidate = Path.Combine(location, relative);
                                    if (File.Exists(candidate)) return candidate;
                                }
                            }
                        }
                    }
                    catch (UnauthorizedAccessException) { }
                    catch (System.Security.SecurityException) { }
            return MainForm.DefaultJtdxPath;
        }

        public static void Prepare(string file)
        {
            // Only an access denial falls through to elevation; other errors from Apply reach the
            // caller.
            try { JtdxPatcher.Apply(file, false, null); return; }
            catch (UnauthorizedAccessException) { }
            // A fresh GUID folder keeps separate runs from sharing a patch file; the finally block
            // deletes it and ignores cleanup errors.
            var temporary = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JtdxAutoCQ", "tools", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            var patch = Path.Combine(temporary, "JTDX-AutoCQ-Patch.exe");
            try
            {
                File.WriteAllBytes(patch, JtdxPatcher.Resource("JTDX-AutoCQ-Patch.exe"));
                // The "runas" verb needs UseShellExecute; if the user declines the prompt,
                // Process.Start throws Win32Exception, which the setup dialog reports as a
                // cancelled permission.
                using (var elevated = Process.Start(new ProcessStartInfo(patch, "--jtdx " + UpdateClient.Quote(file)) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden }))
                {
                    elevated.WaitForExit();
                    if (elevated.ExitCode != 0) throw new IOException("Windows не разрешил подготовку JTDX. Проверьте путь и повторите.");
                }
                // Success is judged by the file's hash matching PreparedHash, not by the exit code
                // alone.
                if (JtdxPatcher.HashFile(file) != JtdxPatcher.PreparedHash) throw new IOException("Подготовка JTDX не завершилась.");
            }
            finally { try { if (File.Exists(patch)) File.Delete(patch); Directory.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
        }
    }
}

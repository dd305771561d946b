using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace JtdxAutoCq
{
    /// <summary>
    /// Checks and prepares jtdx.exe. This file is also compiled into JTDX-AutoCQ-Patch.exe, the
    /// tool NativeInstaller runs elevated.
    /// </summary>
    public static class JtdxPatcher
    {
        /// <summary>
        /// The hash of the prepared build, the one MainForm.NativeQueueHash expects.
        /// </summary>
        internal const string PreparedHash = "2A41CB063463ED67C4BA30E06283661D57FF6A9BBEDA2118F0377ABF6726B6B0";

        public static bool IsRunning()
        {
            Process[] running = Process.GetProcessesByName("jtdx");
            foreach (Process process in running) process.Dispose();
            return running.Length > 0;
        }

        /// <summary>
        /// Upper-case hex SHA-256. The file is shared, so a running JTDX does not block the read.
        /// </summary>
        public static string HashFile(string path)
        {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "");
        }

        public static byte[] Resource(string name)
        {
            using (var input = typeof(JtdxPatcher).Assembly.GetManifestResourceStream(name))
            {
                if (input == null) throw new InvalidDataException("В файлах AutoCQ отсутствует " + name + ".");
                using (var output = new MemoryStream()) { input.CopyTo(output); return output.ToArray(); }
            }
        }

        /// <summary>
        /// Replaces the original JTDX 2.2.160-32A-rc10 build with the prepared one and keeps a
        /// backup beside it. A refused write passes through as UnauthorizedAccessException, so
        /// NativeInstaller can run the elevated tool; inside that tool (elevated) it becomes the
        /// program's message. report, when given, hears each step.
        /// </summary>
        public static void Apply(string file, bool elevated, Action<string> report)
        {
            if (HashFile(file) == PreparedHash) return;
            if (FileVersionInfo.GetVersionInfo(file).FileVersion != "2.2.160-32A-rc10")
                throw new InvalidDataException("Нужна сборка JTDX 2.2.160-32A-rc10.");
            // The prepared build is JTDX's own binary and is shipped as the resource jtdx.exe.
            byte[] prepared = Resource("jtdx.exe");
            try
            {
                string backup = file + ".autocq-backup";
                if (report != null) report("Резервная копия: " + backup);
                if (!File.Exists(backup)) File.Copy(file, backup);
                File.WriteAllBytes(file, prepared);
            }
            catch (UnauthorizedAccessException) when (elevated) { throw new IOException("Windows не разрешил изменить " + file); }
            if (HashFile(file) != PreparedHash) throw new IOException("Подготовка JTDX не завершилась.");
            if (report != null) report("JTDX подготовлен.");
        }
    }
}

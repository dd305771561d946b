using System;

namespace JtdxAutoCq
{
    /// <summary>
    /// JTDX-AutoCQ-Patch.exe, embedded in AutoCQ: NativeInstaller runs it elevated with
    /// --jtdx &lt;file&gt; when AutoCQ itself may not write jtdx.exe.
    /// </summary>
    internal static class PatchTool
    {
        private static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--jtdx");
            if (at < 0 || at + 1 == args.Length) { Console.Error.WriteLine("После --jtdx укажите путь к файлу jtdx.exe."); return 2; }
            try { JtdxPatcher.Apply(args[at + 1], true, Console.WriteLine); return 0; }
            catch (Exception error) { Console.Error.WriteLine(error.Message); return 1; }
        }
    }
}

// Stand-ins for hosts this machine lacks; each command is one host. See README, "Stand-ins".
using System;

namespace JtdxAutoCq.Stubs
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string command = args.Length == 0 ? "" : args[0];
            if (command == "jtdx" && args.Length <= 2) return new JtdxStandIn(args.Length == 2 ? args[1] : null).Run();
            if (command == "releases" && args.Length == 5) return ReleaseSite.Run(int.Parse(args[1]), args[2], args[3], args[4]);
            if (command == "reports" && args.Length == 3) return ReportSite.Run(int.Parse(args[1]), args[2]);
            Console.Error.WriteLine("usage: stubs.exe jtdx [scenario.txt] | releases PORT VERSION NOTES.md FOLDER | reports PORT FOLDER");
            return 2;
        }
    }
}

/*
 * Starts the AutoCQ window. A named mutex lets only one instance run at a time. The
 * --restore-settings argument restores settings and exits, but only while JTDX is not running.
 * Demo mode and an optional jtdx.exe path from the arguments are passed to MainForm.
 */
using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Linq;

namespace JtdxAutoCq{
static class Program{
 /// <summary>
 /// The mutex is held for the whole of Application.Run. A second launch sees start as false and
 /// exits.
 /// </summary>
 [STAThread]static void Main(string[] args){bool start;using(new Mutex(true,"Local\\JTDX-AutoCQ-2247",out start)){
 if(!start){MessageBox.Show("Модуль JTDX AutoCQ уже запущен.");return;}
 Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
 if(args.Contains("--restore-settings")){try{if(JtdxPatcher.IsRunning())throw new InvalidOperationException("Сначала закройте JTDX.");new SettingsManager().Restore();MessageBox.Show("Прежние настройки восстановлены.","JTDX AutoCQ");}catch(Exception e){MessageBox.Show(e.Message,"JTDX AutoCQ");}return;}
 // Demo mode turns on through the flag or when the executable name ends in "-Demo", ignoring case.
 bool demo=args.Contains("--demo")||Path.GetFileNameWithoutExtension(Application.ExecutablePath).EndsWith("-Demo",StringComparison.OrdinalIgnoreCase);
 // --jtdx must be followed by a value that does not itself start with "--".
 try{int ij=Array.IndexOf(args,"--jtdx");if(ij>=0&&(ij+1==args.Length||args[ij+1].StartsWith("--",StringComparison.Ordinal)))throw new ArgumentException("После --jtdx укажите путь к файлу jtdx.exe.");
 string p=ij<0?null:args[ij+1];
 Application.Run(new MainForm(demo,p));}catch(Exception e){MessageBox.Show(e.Message,"JTDX AutoCQ",MessageBoxButtons.OK,MessageBoxIcon.Error);}
}}}
}

using System;
using System.Windows.Forms;

namespace EcBaseTool
{
    internal static class Program
    {
        // 带参数启动即验证模式：不写窗口存档，窗口显示后执行参数并把 DumpState 打到标准输出
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm f = new MainForm();
            if (args.Length > 0)
            {
                f.SetDebugMode(true);
                f.Shown += (s, e) => { f.ApplyArgs(args); Console.WriteLine(f.DumpState()); };
            }
            Application.Run(f);
        }
    }
}

using System.Text;
using Xunit;

namespace EcBaseTool.Tests
{
    public class StartTests
    {
        // 与 Program.Main 带参启动相同：验证模式、窗口显示后执行参数，再取 DumpState
        internal static string Run(params string[] args)
        {
            var f = new MainForm();
            try
            {
                f.SetDebugMode(true);
                f.Show();
                f.ApplyArgs(args);
                return f.DumpState();
            }
            finally { f.Close(); }
        }

        [Fact]
        public void StartsWithNoEntriesAndTheBlankTemplate()
        {
            string s = Run();
            Assert.StartsWith("entries=0 mode=0 rt=1 xml=" + Encoding.ASCII.GetByteCount(EcXml.EmptyTemplate) + " ", s);
            Assert.Contains("src=-", s);
        }
    }
}

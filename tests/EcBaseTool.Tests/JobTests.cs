using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EcBaseTool.Tests
{
    // 每个任务一条短测试：与 Program.Main 一样建 MainForm、显示后执行参数，再看 DumpState 与写出的文件
    public class JobTests : IDisposable
    {
        internal const string Three =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<EMUCHEATE>\r\n\t<EMUS>\r\n" +
            "\t\t<EMU Name=\"Alpha 模拟器\" CHECK=\"11223344\" LoadLIB=\"core.dll\" Ver=\"1.0\">\r\n" +
            "\t\t\t<PS>\r\n\t\t\t\t<BASE Address=\"[+A62440]\" SIZE=\"200000\"></BASE>\r\n\t\t\t</PS>\r\n" +
            "\t\t\t<PS2>\r\n\t\t\t\t<BASE Address=\"[+100]\" SIZE=\"1000\"/>\r\n\t\t\t</PS2>\r\n\t\t</EMU>\r\n" +
            "\t\t<EMU Name=\"Beta\" CHECK=\"55667788\" Ver=\"2.0\" Author=\"me\">\r\n" +
            "\t\t\t<GBA>\r\n\t\t\t\t<BASE Address=\"[+200]\" SIZE=\"8000\"></BASE>\r\n\t\t\t</GBA>\r\n\t\t</EMU>\r\n" +
            "\t\t<EMU Name=\"Gamma\" CHECK=\"99AABBCC\" Ver=\"3.0\">\r\n" +
            "\t\t\t<NDS>\r\n\t\t\t\t<BASE Address=\"[+300]\" SIZE=\"4000\"></BASE>\r\n\t\t\t\t<NOTE>keep me</NOTE>\r\n\t\t\t</NDS>\r\n\t\t</EMU>\r\n" +
            "\t</EMUS>\r\n</EMUCHEATE>\r\n";

        protected readonly string dir = Path.Combine(Path.GetTempPath(), "ecbt-" + Guid.NewGuid().ToString("N"));
        protected string OutDir { get { return Path.Combine(dir, "out"); } }

        public JobTests() { Directory.CreateDirectory(OutDir); }
        public void Dispose() { Directory.Delete(dir, true); }

        protected string Write(string name, byte[] data) { string p = Path.Combine(dir, name); File.WriteAllBytes(p, data); return p; }
        protected string Sample() { return Write("three.xml", Encoding.UTF8.GetBytes(Three)); }
        protected string Out(string name) { return Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(OutDir, name))); }

        // 与 Program.Main 带参启动相同：验证模式，窗口显示后执行参数，再取 DumpState
        internal static string Run(Action<MainForm> shown, params string[] args)
        {
            var f = new MainForm();
            try
            {
                f.SetDebugMode(true);
                f.Show();
                if (shown != null) shown(f);
                f.ApplyArgs(args);
                return f.DumpState();
            }
            finally { f.Close(); }
        }

        internal static void Click(Control root, string text) { ((Button)Find(root, text)).PerformClick(); }

        static Control Find(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c.Text == text) return c;
                Control r = Find(c, text);
                if (r != null) return r;
            }
            return null;
        }

        // 空白模板、无条目、未载入文件
        static void AssertBlank(string s)
        {
            Assert.StartsWith("entries=0 mode=0 rt=1 xml=" + Encoding.ASCII.GetByteCount(EcXml.EmptyTemplate) + " ", s);
            Assert.Contains("src=-", s);
        }

        [Fact]
        public void StartsWithNoEntriesAndTheBlankTemplate()
        {
            AssertBlank(Run(null));
        }

        [Fact]
        public void LoadsAnEmuFile()
        {
            string p = Write("three.EMU", EmuCodec.Build(Encoding.UTF8.GetBytes(Three)));
            string s = Run(null, "--sample", p, "--export", OutDir);
            Assert.StartsWith("entries=3 mode=0 rt=1 ", s);
            Assert.Contains("src=three.EMU", s);
            Assert.Equal(Three, Out("three.xml"));
        }

        [Fact]
        public void PickingAnExeFillsCheckAndName()
        {
            byte[] exe = new byte[5000];
            for (int i = 0; i < exe.Length; i++) exe[i] = (byte)(i * 7 + 3);
            string p = Write("dummy.exe", exe);
            Run(f => f.LoadExe(p), "--do", "ver:1;addr:0:[+1];size:0:10;commit", "--export", OutDir);
            Assert.Contains("<EMU Name=\"dummy\" CHECK=\"0A4E47CD\" Ver=\"1\">", Out("new emu.xml"));
        }

        [Fact]
        public void AddsANewEntryAndRefusesAnInvalidOne()
        {
            string p = Sample();
            string s = Run(null, "--sample", p, "--do", "chk:AABBCC01;name:New;ver:1;addr:0:[+10];size:0:0x1f00;commit", "--export", OutDir);
            Assert.StartsWith("entries=4 ", s);
            Assert.Contains("\t\t<EMU Name=\"New\" CHECK=\"AABBCC01\" Ver=\"1\">\r\n\t\t\t<PS>\r\n\t\t\t\t<BASE Address=\"[+10]\" SIZE=\"1F00\"></BASE>\r\n\t\t\t</PS>\r\n\t\t</EMU>\r\n\t</EMUS>", Out("three.xml"));

            s = Run(null, "--sample", p, "--do", "chk:AABBCC01;name:New;addr:0:[+10];size:0:10;commit");
            Assert.StartsWith("entries=3 ", s);
            Assert.Contains("hint=还不能添加：请填写 Ver ", s);
        }

        [Fact]
        public void EditsAnEntryAndSavesIt()
        {
            string p = Sample();
            string s = Run(null, "--sample", p, "--do", "sel:1;ver:7.7;save");
            Assert.Contains("editIdx=1 ", s);
            Assert.Contains("dirty=0", s);
            Assert.Equal(Three.Replace("Ver=\"2.0\" Author", "Ver=\"7.7\" Author"), File.ReadAllText(p));

            // 改旧条目时清空 CHECK：仍在编辑，列表不多出一行待添加（三行放得下，无滚动条）
            s = Run(null, "--sample", p, "--do", "sel:0;chk:");
            Assert.Contains("scrollMax=0 thumb=none ", s);
            Assert.Contains("editIdx=0 ", s);
        }

        [Fact]
        public void DiscardingAnEditLeavesTheText()
        {
            string p = Sample();
            string s = Run(null, "--sample", p, "--do", "sel:0;ver:9;discard", "--export", OutDir);
            Assert.Contains("editIdx=-1 ", s);
            Assert.Equal(Three, Out("three.xml"));
        }

        [Fact]
        public void MovesDeletesAndRestores()
        {
            string p = Sample();
            Run(null, "--sample", p, "--do", "move:0>2", "--export", OutDir);
            string moved = Out("three.xml");
            Assert.True(moved.IndexOf("Name=\"Beta\"") < moved.IndexOf("Name=\"Alpha") && moved.IndexOf("Name=\"Alpha") < moved.IndexOf("Name=\"Gamma\""));
            Assert.StartsWith("entries=2 ", Run(null, "--sample", p, "--do", "del:1"));
            string s = Run(null, "--sample", p, "--do", "move:0>2;del:0;restore", "--export", OutDir);
            Assert.StartsWith("entries=3 ", s);
            Assert.Equal(Three, Out("three.xml"));
        }

        const string Mark = "<!-- SRCEDIT_MARK -->\r\n\t</EMUS>";

        // 打开源码编辑对话框，在草稿里加标记，再按 finish 结束对话框
        string SourceEdit(Action<Form> finish)
        {
            string p = Sample();
            return Run(f =>
            {
                f.LoadXml(p);
                Click(f, "源码编辑");
                Form dlg = f.OwnedForms[0];
                foreach (Control c in dlg.Controls) foreach (Control d in c.Controls)
                    if (d is TextBox) d.Text = d.Text.Replace("\t</EMUS>", Mark);
                finish(dlg);
            }, "--export", OutDir);
        }

        [Fact]
        public void SourceDialogAppliesTheDraft()
        {
            string s = SourceEdit(dlg =>
            {
                Control apply = Find(dlg, "应用到预览");
                Assert.True(apply.Parent.ClientRectangle.Contains(apply.Bounds));
                ((Button)apply).PerformClick();
            });
            Assert.Contains("pvHead=MARK", s);
            Assert.Contains(Mark, Out("three.xml"));
        }

        [Fact]
        public void SourceDialogClosedByTitleBarKeepsTheDraftAndCancelDropsIt()
        {
            SourceEdit(dlg => dlg.Close());
            Assert.Contains(Mark, Out("three.xml"));
            SourceEdit(dlg => Click(dlg, "取消"));
            Assert.Equal(Three, Out("three.xml"));
        }

        [Fact]
        public void PreviewShowsTheDiffAndFolds()
        {
            string s = Run(null, "--sample", Sample(), "--do", "sel:1;ver:4", "--diff", "--hidepv");
            Assert.Contains(" add=1 del=1", s);
            Assert.Contains("pv=1 view=1 ", s);
        }

        [Fact]
        public void CopiesTheResultXml()
        {
            Run(f => { f.LoadXml(Sample()); Click(f, "复制结果 XML"); });
            Assert.Equal(Three, Clipboard.GetText());
        }

        [Fact]
        public void ExportsXmlAndEmu()
        {
            Run(null, "--pend", "--export", OutDir);
            byte[] xml = File.ReadAllBytes(Path.Combine(OutDir, "new emu.xml"));
            Assert.Contains("<BASE Address=\"[[MesenCore.dll+46EAA20]+370]\" SIZE=\"1000\"></BASE>", Encoding.UTF8.GetString(xml));
            Assert.Equal(xml, EmuCodec.Decode(File.ReadAllBytes(Path.Combine(OutDir, "new emu.EMU"))).Xml);
        }

        [Fact]
        public void ClearGoesBackToTheBlankTemplate()
        {
            AssertBlank(Run(f => { f.LoadXml(Sample()); Click(f, "清空"); }));
        }

        [Fact]
        public void GridAddsRowsAndChipsSetTheTag()
        {
            string s = Run(f => { Click(f, "+ 添加一行"); Click(f, "GBA"); },
                "--do", "chk:AABBCC01;name:N;ver:1;addr:0:[+1];size:0:10;addr:1:[+2];size:1:20;commit", "--export", OutDir);
            Assert.Contains("formRows=1 ", s);
            Assert.Contains("<PS>\r\n\t\t\t\t<BASE Address=\"[+1]\" SIZE=\"10\"></BASE>\r\n\t\t\t</PS>\r\n\t\t\t<GBA>\r\n\t\t\t\t<BASE Address=\"[+2]\" SIZE=\"20\"></BASE>", Out("new emu.xml"));
        }

        // ---- 任务所依赖的规则 ----
        [Fact]
        public void SameCheckReplacesInsteadOfAdding()
        {
            string s = Run(null, "--sample", Sample(), "--do", "chk:55667788;name:B2;ver:9;addr:0:[+20];size:0:10;commit", "--export", OutDir);
            Assert.StartsWith("entries=3 ", s);
            Assert.Contains("addBtn=10:＋ 添加这条记录", s);
            string x = Out("three.xml");
            Assert.DoesNotContain("Name=\"Beta\"", x);
            Assert.True(x.IndexOf("Name=\"B2\" CHECK=\"55667788\"") < x.IndexOf("Name=\"Gamma\""));
        }

        [Fact]
        public void UnchangedEditedEntryLeavesTheBytesAsLoaded()
        {
            string p = Sample();
            Run(null, "--sample", p, "--do", "sel:0;save");
            Assert.Equal(Three, File.ReadAllText(p));
        }

        [Fact]
        public void SaveKeepsEmuAsEmuAndGbkAsGbk()
        {
            string emu = Write("e.EMU", EmuCodec.Build(Encoding.UTF8.GetBytes(Three)));
            Run(null, "--sample", emu, "--do", "sel:1;ver:8;save");
            EmuCodec.Decoded d = EmuCodec.Decode(File.ReadAllBytes(emu));
            Assert.True(d.CrcOk && d.AdOk);
            Assert.Contains("Ver=\"8\" Author", Encoding.UTF8.GetString(d.Xml));

            string gbk = Write("g.xml", TextCodec.Gbk.GetBytes(Three));
            Run(null, "--sample", gbk, "--do", "sel:1;ver:8;save");
            Assert.Equal(TextCodec.Gbk.GetBytes(Three.Replace("Ver=\"2.0\" Author", "Ver=\"8\" Author")), File.ReadAllBytes(gbk));

            // GBK 表示不了的字符：退回 UTF-8，字符保留
            Run(null, "--sample", gbk, "--do", "sel:0;name:阿尔法😀;save");
            Assert.Contains("Name=\"阿尔法😀\"", Encoding.UTF8.GetString(File.ReadAllBytes(gbk)));
        }

        [Fact]
        public void UndoAfterDeleteRestoresTheEntry()
        {
            string s = Run(null, "--sample", Sample(), "--do", "del:1;undo", "--export", OutDir);
            Assert.StartsWith("entries=3 ", s);
            Assert.Equal(Three, Out("three.xml"));
        }

        [Fact]
        public void CheckOfAnExeShorterThanTheWindowCoversTheWholeFile()
        {
            byte[] exe = new byte[100];
            for (int i = 0; i < exe.Length; i++) exe[i] = (byte)i;
            string p = Write("tiny.exe", exe);
            Assert.Contains("formChk=58C932F5 ", Run(f => f.LoadExe(p)));
        }
    }
}

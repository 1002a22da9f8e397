/*
 * Checks that Prefs saves and reloads window state, that a missing or unparsable file gives no
 * bounds, and that closing the main form records the folded preview and the mode. A
 * JobTests.Run(null) call is expected to leave no file. The tests overwrite the shared prefs file,
 * so each instance snapshots its bytes and Dispose restores or deletes them.
 */
using System;
using System.IO;
using Xunit;

namespace EcBaseTool.Tests
{
    // 用户本机的窗口存档在测试前后保持原样
    public class PrefsTests : IDisposable
    {
        static readonly string FilePath = Prefs.FilePath;
        /// <summary>
        /// xUnit builds a new instance per test, so the snapshot is taken before every test; null
        /// means no file existed.
        /// </summary>
        readonly byte[] userFile = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;

        public void Dispose()
        {
            if (userFile != null) File.WriteAllBytes(FilePath, userFile);
            else if (File.Exists(FilePath)) File.Delete(FilePath);
        }

        [Fact]
        public void SaveWritesWhatLoadReadsBack()
        {
            Prefs.Save(new Prefs.State { X = 10, Y = 20, W = 1100, H = 800, Max = true, Collapsed = true, Mode = 2, Scale = 1.5f });
            Prefs.State s = Prefs.Load();
            // HasBounds is never set here, yet it must come back true once saved bounds are read.
            Assert.Equal(new object[] { 10, 20, 1100, 800, true, true, 2, 1.5f, true },
                new object[] { s.X, s.Y, s.W, s.H, s.Max, s.Collapsed, s.Mode, s.Scale, s.HasBounds });
        }

        [Fact]
        public void LoadWithoutAUsableFileHasNoBounds()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
            Assert.False(Prefs.Load().HasBounds);
            // The folder may never have been created on this machine.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            // A non-numeric value must count as no usable bounds rather than throw.
            File.WriteAllText(FilePath, "X=oops\n");
            Assert.False(Prefs.Load().HasBounds);
        }

        [Fact]
        public void WindowRemembersFoldedPreviewAndModeButNotInDebugMode()
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
            JobTests.Run(null);
            Assert.False(File.Exists(FilePath));

            var f = new MainForm();
            f.Show();
            JobTests.Click(f, "隐藏预览");
            JobTests.Click(f, "变动行");
            f.Close();
            Assert.Contains("pv=1 view=1 ", JobTests.Run(null));
        }
    }
}

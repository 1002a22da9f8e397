using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace EcBaseTool
{
    // 上次窗口状态：存在用户 AppData 下的小文件里
    internal static class Prefs
    {
        public class State
        {
            public int X, Y, W, H, Mode;
            public bool Max, Collapsed, HasBounds;
            public float Scale;
        }

        internal static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EcBaseTool", "prefs.ini"); }
        }

        // 从不抛异常；没有存档或存档损坏时 HasBounds 为 false
        public static State Load()
        {
            try
            {
                var kv = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int i = line.IndexOf('=');
                    if (i > 0) kv[line.Substring(0, i)] = line.Substring(i + 1);
                }
                return new State
                {
                    X = int.Parse(kv["X"]), Y = int.Parse(kv["Y"]), W = int.Parse(kv["W"]), H = int.Parse(kv["H"]),
                    Max = kv["Max"] == "1", Collapsed = kv["Collapsed"] == "1", Mode = int.Parse(kv["Mode"]),
                    Scale = float.Parse(kv["Scale"], CultureInfo.InvariantCulture), HasBounds = true
                };
            }
            catch { return new State(); }
        }

        public static void Save(State s)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, string.Format(CultureInfo.InvariantCulture,
                "X={0}\nY={1}\nW={2}\nH={3}\nMax={4}\nCollapsed={5}\nMode={6}\nScale={7}\n",
                s.X, s.Y, s.W, s.H, s.Max ? 1 : 0, s.Collapsed ? 1 : 0, s.Mode, s.Scale));
        }
    }
}

using System;
using System.IO;
using System.Text;

namespace Lannovo
    {
    // Лог и настройки лаунчера - в %LOCALAPPDATA%\L2Lannovo
    static class Log
        {
        public static readonly string Dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "L2Lannovo");
        public static readonly string Path = System.IO.Path.Combine(Dir, "launcher.log");
        static readonly object _lock = new object();

        // Worker threads write at once, so lines are appended under a lock. A failed write is
        // dropped: the log must never break the launcher.
        public static void Write(string text)
            {
            lock (_lock)
                {
                try
                    {
                    Directory.CreateDirectory(Dir);
                    File.AppendAllText(Path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, Encoding.UTF8);
                    }
                catch { }
                }
            }
        }
    }

/*
 * Appends timestamped, levelled lines to one UTF-8 log file in a folder under local app data, and
 * falls back to the temp folder if that folder can't be created. Info, Warn and Error all go
 * through Write, which serialises appends with a lock and swallows every error, so logging never
 * throws to the caller.
 */
using System;
using System.IO;
using System.Text;

namespace IxvoNix
{
    internal static class AppLog
    {
        private static readonly object Gate = new object();
        private static string _path;

        public static string LogPath
        {
            get
            {
                // Whichever branch runs, the path is cached, so the directory is created at most
                // once per successful call sequence and the fallback is never retried.
                if (_path != null) return _path;
                try
                {
                    string dir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "IxvoNix",
                        "logs");
                    Directory.CreateDirectory(dir);
                    _path = Path.Combine(dir, "ixvonix.log");
                }
                catch
                {
                    _path = Path.Combine(Path.GetTempPath(), "ixvonix.log");
                }
                return _path;
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        private static void Write(string level, string message)
        {
            try
            {
                // Uses local time; a null message still writes the timestamp and level followed by
                // empty text.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + (message ?? "") + Environment.NewLine;
                // The lock keeps lines from several threads from interleaving inside one file
                // append.
                lock (Gate)
                {
                    File.AppendAllText(LogPath, line, Encoding.UTF8);
                }
            }
            catch
            {
                // jamais bloquer l'app a cause des logs
            }
        }
    }
}

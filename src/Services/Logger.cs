using System;
using System.IO;
using System.Text;

namespace DraroLio.Services
{
    /// <summary>
    /// A plain log file, LocalApplicationData/DraroLio/logs/DraroLio_yyyyMMdd.log. Writing never
    /// throws: a log that cannot be written must not stop a detection.
    /// </summary>
    public static class Logger
    {
        private static readonly object Sync = new object();

        public static void Info(string tag, string message)
        {
            Write("INFO", tag, message, null);
        }

        public static void Error(string tag, string message, Exception ex)
        {
            Write("ERROR", tag, message, ex);
        }

        private static void Write(string level, string tag, string message, Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraroLio", "logs");
                Directory.CreateDirectory(dir);
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] [" + tag + "] " + message
                    + (ex == null ? "" : Environment.NewLine + ex) + Environment.NewLine;
                lock (Sync)
                {
                    File.AppendAllText(Path.Combine(dir, "DraroLio_" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}

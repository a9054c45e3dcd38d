using System;
using System.IO;
using System.Text;

namespace SydaLor
{
    /// <summary>
    /// 运行日志：按天写入 exe 同目录下的 logs\run-yyyyMMdd.log，一行一条（时间 + 级别 + 内容）。
    /// 托盘、线程池回调与 UI 线程都会写日志，所以写入加锁；日志本身绝不抛异常。
    /// </summary>
    internal static class Log
    {
        private static readonly object _lock = new object();
        private static string _dir;

        /// <summary>
        /// Points the log at <c>baseDir\logs</c> and creates that folder, which SelfTest also uses
        /// for its reports without creating it. Until this runs, log calls are dropped.
        /// </summary>
        public static void Init(string baseDir)
        {
            try
            {
                var dir = Path.Combine(baseDir, "logs");
                Directory.CreateDirectory(dir);
                lock (_lock) _dir = dir;
            }
            catch { }
        }

        public static void Info(string msg) { Write("INFO", msg); }

        public static void Warn(string msg) { Write("WARN", msg); }

        public static void Error(string msg) { Write("ERROR", msg); }

        /// <summary>Logs the message with the exception's type, message and stack on the lines under it.</summary>
        public static void Error(string msg, Exception ex)
        {
            Write("ERROR", ex == null ? msg : msg + Environment.NewLine + ex);
        }

        private static void Write(string level, string msg)
        {
            try
            {
                var now = DateTime.Now;
                string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + msg + Environment.NewLine;
                lock (_lock)
                {
                    if (_dir == null) return;
                    // The file name is taken per line, so a run that passes midnight continues in
                    // the next day's file.
                    File.AppendAllText(Path.Combine(_dir, "run-" + now.ToString("yyyyMMdd") + ".log"), line, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}

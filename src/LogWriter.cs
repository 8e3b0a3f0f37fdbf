/*
 * Appends one timestamped line per call to a per-day file in a Log folder beside the program. The
 * folder is created on demand.
 */
using System;
using System.IO;

namespace WLog
{
    /// <summary>
    /// 日志级别
    /// </summary>
    public enum LogLevel
    {
        INFO
    }

    /// <summary>
    /// 日志写入：程序目录下Log文件夹中按日期的日志文件
    /// </summary>
    public static class LogWriter
    {
        private static readonly object locker = new object();

        /// <summary>
        /// 写一行日志(时间、级别、用户、信息)
        /// </summary>
        /// <param name="user"></param>
        /// <param name="level"></param>
        /// <param name="message"></param>
        public static void Log(string user, LogLevel level, string message)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Log");
            // The lock stops threads of this process from interleaving lines. Other processes
            // writing the same file are not covered.
            lock (locker)
            {
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, DateTime.Now.ToString("yyyy-MM-dd") + ".log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {user} {message}{Environment.NewLine}");
            }
        }
    }
}

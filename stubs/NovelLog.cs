// 平台日志库 NovelLogManagement 的替身：把格式化后的日志行连同级别写到控制台
namespace NovelLogManagement
{
    using System;

    /// <summary>
    /// 日志级别
    /// </summary>
    public enum Log4NetLevel
    {
        INFO,
        ERROR,
    }

    public static class NovelLog
    {
        /// <summary>
        /// 写一行日志
        /// </summary>
        public static void WriteLog(Log4NetLevel level, string strLoggerName, string strModuleName, string strFormat, params object[] args)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2} {3}: {4}", DateTime.Now, level, strLoggerName, strModuleName, string.Format(strFormat, args));
        }
    }
}

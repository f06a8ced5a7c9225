using Serilog;
using System;

namespace UpdaterBRARITIA
{
    /// <summary>
    /// Call SetLogConfiguration before the first Log. Otherwise LogDirrectory is empty and log
    /// files are created relative to the working directory.
    /// </summary>
    public static class ClassLog
    {
        /// <summary>
        /// Дирректория логов
        /// </summary>
        private static string LogDirrectory = "";

        /// <summary>
        /// Количество сохраняемых файлов с логами
        /// </summary>
        private static int FileRetainedCount = 7;
       
        /// <summary>
        /// Устанолвить настройки логов
        /// </summary>
        /// <param name="logDirrectory">дирректория логов</param>
        /// <param name="fileRetainedCount">количество сохраняемых файлов с логами</param>
        public static void SetLogConfiguration(string logDirrectory, int fileRetainedCount)
        {
            LogDirrectory = logDirrectory;
            FileRetainedCount = fileRetainedCount;
        }

        /// <summary>
        /// Записать событие в файл
        /// </summary>
        /// <param name="message">текст лога</param>
        public static void Log(string message)
        {
            // A new logger is built and disposed for every message, so each call opens, writes and
            // closes the file. shared: true lets several processes append to one file. {Date}
            // gives one file per day, and only FileRetainedCount files are kept.
            var logDirectory = LogDirrectory;
            using var logger = new LoggerConfiguration()
                .WriteTo.RollingFile(
                    logDirectory + "t_log_{Date}.txt",
                    Serilog.Events.LogEventLevel.Verbose,
                    "{Timestamp:dd.MM.yyyy HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                    null,
                    1024 * 1024 * 1024, //1GB
                    FileRetainedCount,
                    shared: true)
                .CreateLogger();
            logger.Information(message);
            // Normal messages are also echoed to the console. LogDebug messages are not.
            Console.WriteLine(message);
        }

        /// <summary>
        /// Записать событие в файл
        /// </summary>
        /// <param name="message">текст лога</param>
        public static void LogDebug(string message)
        {
            // Debug files go into a further "log" folder under LogDirrectory, which Program
            // already sets to a path ending in "/log/".
            string logDirrectory = LogDirrectory+"/log/";
            using var logger = new LoggerConfiguration()
                .WriteTo.RollingFile(
                    logDirrectory + "d_log_{Date}.txt",
                    Serilog.Events.LogEventLevel.Verbose,
                    "{Timestamp:dd.MM.yyyy HH:mm:ss.fff zzz} [{Level}] {Message}{NewLine}{Exception}",
                    null,
                    1024 * 1024 * 1024, //1GB
                    FileRetainedCount,
                    shared: true)
                .CreateLogger();
            logger.Information(message);
        }

    }
}

using NLog;
using System;

namespace KKMCommon.Models
{
    /// <summary>
    /// One entry point for the log: writes through NLog and, while logging to the agent's server
    /// is on, queues the entry for it as well.
    /// </summary>
    public static class LoggerModel
    {
        public static void Create(LogLevel level, string text, string source = "")
        {
            LogManager.GetLogger(string.IsNullOrEmpty(source) ? "KKM" : source).Log(level, text);

            if (LoggerTarget.IsLoggerKkmServer())
            {
                LoggerTarget.GetConcurrentElasticLogs().Enqueue(new ElasticLogger
                {
                    Date = DateTime.Now,
                    Level = level.Name,
                    Message = text,
                    Source = source
                });
            }
        }
    }

    /// <summary>
    /// The queue of log entries for the agent's server; WebSocketClient sends them.
    /// </summary>
    public static class LoggerTarget
    {
        private static volatile bool _LoggerKkmServer;
        private static readonly System.Collections.Concurrent.ConcurrentQueue<ElasticLogger> _ElasticLogs = new System.Collections.Concurrent.ConcurrentQueue<ElasticLogger>();

        public static bool IsLoggerKkmServer()
        {
            return _LoggerKkmServer;
        }

        /// <summary>
        /// Turns logging to the agent's server on or off.
        /// </summary>
        public static void SetLoggerKkmServer(bool enabled)
        {
            _LoggerKkmServer = enabled;
        }

        public static System.Collections.Concurrent.ConcurrentQueue<ElasticLogger> GetConcurrentElasticLogs()
        {
            return _ElasticLogs;
        }
    }

    /// <summary>
    /// A log entry as it is sent to the agent's server.
    /// </summary>
    public class ElasticLogger
    {
        public DateTime Date { get; set; }
        public string Level { get; set; }
        public string Message { get; set; }
        public string Source { get; set; }
    }
}

using System;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Lanvato.Core.Utils
{
    /// <summary>
    /// Writes through NLog to a daily file in the folder given to Init; before Init, NLog has no
    /// target and entries are dropped.
    /// </summary>
    public class Logger
    {
        public static Logger Default { get; } = new Logger();

        /// <summary>
        /// Fetched once; NLog loggers follow later changes to LogManager.Configuration, so Init
        /// still applies to this one.
        /// </summary>
        private NLog.Logger m_logger = LogManager.GetLogger("Default");

        public void Init(string folder, LogLevel level)
        {
            var config = new LoggingConfiguration();
            var file = new FileTarget("file")
            {
                FileName = System.IO.Path.Combine(folder, "${shortdate}.log"),
                Layout = "${longdate} [${threadid}] ${level:uppercase=true} ${message} ${exception:format=tostring}"
            };
            // Logs from level up to Fatal; e.g. Info keeps Info, Warn, Error and Fatal.
            config.AddRule(level, LogLevel.Fatal, file);
            // Replaces the whole configuration, so a second Init changes the folder and level for
            // every NLog logger.
            LogManager.Configuration = config;
        }

        public void Info(string message)
        {
            m_logger.Info(message);
        }

        public void Error(string message)
        {
            m_logger.Error(message);
        }

        public void Error(string format, params object[] args)
        {
            // Format and args must match, or string.Format throws to the caller here.
            m_logger.Error(string.Format(format, args));
        }

        public void Error(Exception exception, string message)
        {
            m_logger.Error(exception, message);
        }

        public void Fatal(string message)
        {
            m_logger.Fatal(message);
        }

        public void Fatal(Exception exception, string message)
        {
            m_logger.Fatal(exception, message);
        }
    }
}

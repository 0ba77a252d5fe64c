/*
 * Builds log4net appenders in code and routes every call through the one logger held in _log. The
 * expected order is to create appenders, attach them with AddAppender, set levels with SetLevel,
 * and then call InitLogger to choose the logger used from then on. Until InitLogger runs, messages
 * go to the logger named after LogHelper.
 */
using System;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace DRCommon
{
    /// <summary>
    /// Static log front end on log4net. Messages go to the logger chosen by InitLogger (the root
    /// logger until then); a message with no arguments is written as it is.
    /// </summary>
    public static class LogHelper
    {
        private const string Pattern = "%date [%thread] %-5level %message%newline";
        /// <summary>
        /// Replaced by InitLogger. All the logging methods read it, so a switch takes effect on the
        /// next call.
        /// </summary>
        private static ILog _log = LogManager.GetLogger(typeof(LogHelper));

        public static void InitLogger(string loggerName)
        {
            // Sets the repository's Configured flag. This is the only configuration step here,
            // since the appenders arrive through AddAppender.
            _log = LogManager.GetLogger(loggerName);
            ((Hierarchy)LogManager.GetRepository()).Configured = true;
        }

        public static void SetLevel(string loggerName, string level)
        {
            var logger = (Logger)LogManager.GetLogger(loggerName).Logger;
            // The level is looked up by its name in the hierarchy's level map, for example "DEBUG"
            // or "WARN".
            logger.Level = logger.Hierarchy.LevelMap[level];
        }

        public static IAppender CreateFileAppender(string appenderName, string fileName)
        {
            var appender = new FileAppender
            {
                Name = appenderName,
                File = fileName,
                AppendToFile = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = CreateLayout()
            };
            // log4net appenders and layouts must have ActivateOptions called before they are used.
            appender.ActivateOptions();
            return appender;
        }

        public static IAppender CreateConsoleAppender(string appenderName)
        {
            var appender = new ConsoleAppender { Name = appenderName, Layout = CreateLayout() };
            appender.ActivateOptions();
            return appender;
        }

        public static void AddAppender(string loggerName, IAppender appender)
        {
            ((Logger)LogManager.GetLogger(loggerName).Logger).AddAppender(appender);
        }

        private static ILayout CreateLayout()
        {
            var layout = new PatternLayout(Pattern);
            layout.ActivateOptions();
            return layout;
        }

        private static string Format(string format, object[] args)
        {
            // With no arguments the text is not formatted, so braces in a plain message come
            // through unchanged.
            if (args == null || args.Length == 0)
            {
                return format;
            }
            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // A format that does not fit its arguments falls back to joining them. For
                // example, "{1}" with the single argument "a" gives "{1} a".
                return format + " " + string.Join(" ", args);
            }
        }

        public static void Debug(string format, params object[] args)
        {
            // The level check comes first, so a disabled level never pays for the formatting.
            if (_log.IsDebugEnabled) _log.Debug(Format(format, args));
        }

        public static void Info(string format, params object[] args)
        {
            if (_log.IsInfoEnabled) _log.Info(Format(format, args));
        }

        public static void Warn(string format, params object[] args)
        {
            if (_log.IsWarnEnabled) _log.Warn(Format(format, args));
        }

        public static void Error(string format, params object[] args)
        {
            if (_log.IsErrorEnabled) _log.Error(Format(format, args));
        }

        public static void LogExceptionError(this Exception ex, string message)
        {
            _log.Error(message + ": " + ex.Message, ex);
        }

        public static void LogExceptionWarn(this Exception ex, string message)
        {
            // Only the message is logged, without the exception, so warnings carry no stack trace,
            // unlike LogExceptionError.
            _log.Warn(message + ": " + ex.Message);
        }
    }
}

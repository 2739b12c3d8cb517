// Stand-in for the maker's logging library: writes to standard error at the level the settings file names.
using System;

namespace Dalvabex.Common.Infrastructure
{
    public enum LogLevel
    {
        Fatal = 0,
        Error = 1,
        ERROR = Error,
        Warning = 2,
        Warn = Warning,
        WARN = Warning,
        Info = 3,
        INFO = Info,
        Verbose = 4,
        Debug = 5,
        Diagnostic = 6,
        ALLTIMING = 7
    }

    public class LoggingContext
    {
        public string Tag { get; }

        public LoggingContext(bool enabled, string tag, string description)
        {
            Tag = tag;
        }
    }

    public class MethodLogging : IDisposable
    {
        private static readonly LogLevel _configuredLevel =
            DalvabexConfiguration.GetConfiguration("Logging", "Settings", new LoggingSettings()).LogLevel;

        private readonly LoggingContext _context;
        private readonly string _methodName;

        public LogLevel MethodLogLevel => _configuredLevel;

        public MethodLogging(LoggingContext context, string methodName)
        {
            _context = context;
            _methodName = methodName;
        }

        public void Log(LogLevel level, string message, string details = null)
        {
            if (level > _configuredLevel)
            {
                return;
            }
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {_context?.Tag} {_methodName}: {message}{(details == null ? "" : " | " + details)}");
        }

        public void LogException(LogLevel level, Exception exception) => Log(level, exception.ToString());

        public void LogException(LogLevel level, string message, Exception exception) => Log(level, message, exception.ToString());

        public void LogException(LogLevel level, string message, string details, Exception exception) => Log(level, message, details + " | " + exception);

        public void Dispose()
        {
        }
    }

    public class LoggingSettings
    {
        public LogLevel LogLevel { get; set; } = LogLevel.Info;
    }
}

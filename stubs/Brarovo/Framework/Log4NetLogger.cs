// Stand-in for the maker's logging adapter (Brarovo.Framework.Common.Log): a Microsoft.Extensions.Logging
// logger that hands every entry on to log4net.
using System;
using log4net;
using Level = log4net.Core.Level;
using Microsoft.Extensions.Logging;

namespace Brarovo.Framework.Common.Log
{
    public sealed class Log4NetLogger : ILogger
    {
        private readonly ILog log;

        public Log4NetLogger(string name)
        {
            log = LogManager.GetLogger(typeof(Log4NetLogger).Assembly, name);
        }

        public IDisposable BeginScope<TState>(TState state) => ThreadContext.Stacks["NDC"].Push(state?.ToString());

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && log.Logger.IsEnabledFor(ToLevel(logLevel));

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            if (IsEnabled(logLevel))
                log.Logger.Log(typeof(Log4NetLogger), ToLevel(logLevel), formatter(state, exception), exception);
        }

        private static Level ToLevel(LogLevel logLevel)
        {
            switch (logLevel)
            {
                case LogLevel.Trace: return Level.Trace;
                case LogLevel.Debug: return Level.Debug;
                case LogLevel.Information: return Level.Info;
                case LogLevel.Warning: return Level.Warn;
                case LogLevel.Error: return Level.Error;
                default: return Level.Fatal;
            }
        }
    }
}

/*
 * Adapts the SDK core logger to Microsoft.Extensions.Logging so library code can log through it:
 * each level except None is formatted at once and forwarded as a debug message with a mapped core
 * level.
 */
using System;
using Microsoft.Extensions.Logging;
using Core = PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Logging
{
    internal class Logger : ILogger
    {
        private readonly Core.ILogger _logger;

        public Logger(Core.ILogger logger)
        {
            _logger = logger;
        }

        public IDisposable BeginScope<TState>(TState state) => new Scope(state);

        /// <summary>
        /// Every level reports as enabled, so callers always build their messages.
        /// </summary>
        public bool IsEnabled(LogLevel log_level) => true;

        /// <summary>
        /// The event id is dropped, and the exception reaches the output only through whatever the
        /// formatter includes.
        /// </summary>
        public void Log<TState>(LogLevel logLevel, EventId event_id, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (logLevel != LogLevel.None)
            {
                Core.LogLevel level = ConvertLogLevel(logLevel);
                string message = formatter(state, exception);
                _logger.LogDebugMessage(level, message);
            }
        }

        private static Core.LogLevel ConvertLogLevel(LogLevel input)
        {
            switch (input)
            {
                case LogLevel.Debug:
                    return Core.LogLevel.DEBUG;
                case LogLevel.Information:
                    return Core.LogLevel.LOW;
                case LogLevel.Warning:
                    return Core.LogLevel.MEDIUM;
                case LogLevel.Error:
                    return Core.LogLevel.HIGH;
                case LogLevel.Critical:
                    return Core.LogLevel.FATAL;
                // Trace and any unlisted level map to UNDEFINED.
                default:
                    return Core.LogLevel.UNDEFINED;
            }
        }
    }
}

// Working replacement of Splat.Microsoft.Extensions.Logging (stubs/Splat.Microsoft.Extensions.Logging):
// registers a Splat log manager whose loggers write through the given Microsoft ILoggerFactory.
using System;
using MsLogging = global::Microsoft.Extensions.Logging;

namespace Splat.Microsoft.Extensions.Logging
{
    public static class MutableDependencyResolverExtensions
    {
        /// <summary>
        /// Each Splat logger is named after the type it logs for and wrapped in Splat's full logger.
        /// </summary>
        public static IMutableDependencyResolver UseMicrosoftExtensionsLoggingWithWrappingFullLogger(this IMutableDependencyResolver instance, MsLogging.ILoggerFactory loggerFactory)
        {
            var logManager = new FuncLogManager(type => new WrappingFullLogger(new MicrosoftExtensionsLoggingLogger(loggerFactory.CreateLogger(type.FullName))));
            instance.RegisterConstant(logManager, typeof(ILogManager));
            return instance;
        }
    }

    public sealed class MicrosoftExtensionsLoggingLogger : ILogger
    {
        private readonly MsLogging.ILogger _logger;

        public MicrosoftExtensionsLoggingLogger(MsLogging.ILogger logger)
        {
            _logger = logger;
        }

        public LogLevel Level
        {
            get
            {
                foreach (LogLevel level in new[] {LogLevel.Debug, LogLevel.Info, LogLevel.Warn, LogLevel.Error, LogLevel.Fatal})
                {
                    if (_logger.IsEnabled(Map(level))) { return level; }
                }

                return LogLevel.Fatal;
            }
        }

        public void Write(string message, LogLevel logLevel) => Write(null, message, logLevel);

        public void Write(Exception exception, string message, LogLevel logLevel) => _logger.Log(Map(logLevel), default, message, exception, (state, _) => state);

        public void Write(string message, Type type, LogLevel logLevel) => Write(null, message, type, logLevel);

        public void Write(Exception exception, string message, Type type, LogLevel logLevel) => _logger.Log(Map(logLevel), default, $"{type?.Name}: {message}", exception, (state, _) => state);

        private static MsLogging.LogLevel Map(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug: return MsLogging.LogLevel.Debug;
                case LogLevel.Info: return MsLogging.LogLevel.Information;
                case LogLevel.Warn: return MsLogging.LogLevel.Warning;
                case LogLevel.Error: return MsLogging.LogLevel.Error;
                default: return MsLogging.LogLevel.Critical;
            }
        }
    }
}

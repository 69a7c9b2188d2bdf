/*
 * Receives log calls from a JSON-RPC peer and writes them to NLog under the "CdsCli" logger name,
 * translating the caller's four levels into NLog levels.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

using NLog;
using StreamJsonRpc;

namespace SOLBETEC.Service.Systems.ContentDistribution {
    internal sealed class CliLogger {
        public const string LoggerName = "CdsCli";
        
        /// <summary>
        /// Static, so every instance and every RPC call writes through the same named NLog logger.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger(LoggerName);

        /// <summary>
        /// The peer invokes this by the RPC name "Log", not by the C# name LogAsync.
        /// </summary>
        [JsonRpcMethod("Log")]
        [SuppressMessage("ReSharper", "UnusedMember.Global", Justification = "This method is called from stream-json-rpc")]
        public Task LogAsync(LogLevel level, string message) {
            NLog.LogLevel logLevel = null;

            switch (level) {
                case LogLevel.Debug:
                    logLevel = NLog.LogLevel.Debug;
                    break;
                case LogLevel.Info:
                    logLevel = NLog.LogLevel.Info;
                    break;
                case LogLevel.Warning:
                    logLevel = NLog.LogLevel.Warn;
                    break;
                case LogLevel.Error:
                    logLevel = NLog.LogLevel.Error;
                    break;
                default:
                    // A level value outside the four handled cases, such as a cast integer, throws
                    // and nothing is logged.
                    throw new ArgumentOutOfRangeException(nameof(level), level, null);
            }

            _logger.Log(logLevel, message);
            // The write has already happened synchronously; the completed Task only fits the async
            // RPC signature.
            return Task.CompletedTask;
        }
    }
}

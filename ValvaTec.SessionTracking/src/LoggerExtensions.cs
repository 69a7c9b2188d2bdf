/*
 * Error logging for failed session sends, through a delegate built once by LoggerMessage.Define so
 * repeated calls avoid reparsing the format string.
 */
using Microsoft.Extensions.Logging;
using System;

namespace ValvaTec.SessionTracking
{
    internal static class LoggerExtensions
    {
        public static void SessionSendingFailed(this ILogger logger, Exception exception)
        {
            SessionSendingFailedAction(logger, exception);
        }

        /// <summary>
        /// Event id 1. The message has no placeholders, so only the exception varies.
        /// </summary>
        private static readonly Action<ILogger, Exception> SessionSendingFailedAction =
            LoggerMessage.Define(
                logLevel: LogLevel.Error,
                eventId: new EventId(1, nameof(SessionSendingFailed)),
                formatString: "Tried to send content session. Persisting instead.");
    }
}

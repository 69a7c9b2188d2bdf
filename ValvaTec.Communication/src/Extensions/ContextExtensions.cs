using JetBrains.Annotations;
using Microsoft.Extensions.Logging;
using Polly;

namespace ValvaTec.Communication.Extensions
{
    /// <summary>
    /// Carries a logger through a Polly context so retry callbacks can log.
    /// </summary>
    internal static class ContextExtensions
    {
        private const string LoggerKey = "LoggerKey";

        /// <summary>
        /// Stores the logger under a fixed key, replacing any earlier one, and returns the same
        /// context for chaining.
        /// </summary>
        [NotNull]
        public static Context WithLogger([NotNull] this Context context, ILogger logger)
        {
            context[LoggerKey] = logger;
            return context;
        }

        /// <summary>
        /// Gets the logger if it was included in the <paramref name="context"/>.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns>The logger if it exists within <paramref name="context"/>; otherwise, <c>null</c>.</returns>
        [CanBeNull]
        public static ILogger GetLogger([NotNull] this Context context)
        {
            if (context.TryGetValue(LoggerKey, out var value))
            {
                // A value under the key that is not an ILogger yields null.
                return value as ILogger;
            }

            return null;
        }
    }
}

/*
 * Adds logging helpers that prefix each message with its kind and pick a severity from the
 * POSTSHARPHOST_STRICT environment variable. Strict mode raises each kind one or two levels:
 * diagnostic messages go from verbose to message, diagnostic warnings from message to error, and
 * recoverable errors from warning to error.
 */
using System;

namespace PostSharp.Compiler.Client
{
    internal static class LoggerExtensions
    {
        /// <summary>
        /// Holds the strict flag per thread: it starts null on each thread, so each thread reads
        /// the environment variable once and reuses the result.
        /// </summary>
        [ThreadStatic]
        private static bool? cachedIsStrict;

        public static void LogDiagnosticMessage(this ILogger logger, string format, params object[] args)
        {
            var decoratedFormat = "(DiagMessage) " + format;

            if (IsStrict())
            {
                logger.LogMessage(decoratedFormat, args);
            }
            else
            {
                logger.LogVerbose(decoratedFormat, args);
            }
        }

        public static void LogDiagnosticWarning(this ILogger logger, string format, params object[] args)
        {
            var decoratedFormat = "(DiagWarning) " + format;

            if (IsStrict())
            {
                logger.LogError(decoratedFormat, args);
            }
            else
            {
                logger.LogMessage(decoratedFormat, args);
            }
        }

        public static void LogRecoverableError(this ILogger logger, string format, params object[] args)
        {
            var decoratedFormat = "(RecoverableError) " + format;

            if (IsStrict())
            {
                logger.LogError(decoratedFormat, args);
            }
            else
            {
                logger.LogWarning(decoratedFormat, args);
            }
        }

        private static bool IsStrict()
        {
            if (!cachedIsStrict.HasValue)
            {
                // Only a value equal to "True", ignoring case, turns strict mode on; a missing
                // variable gives null, and null == true is false.
                cachedIsStrict =
                    Environment.GetEnvironmentVariable("POSTSHARPHOST_STRICT")
                        ?.Equals("True", StringComparison.InvariantCultureIgnoreCase) == true;
            }

            return cachedIsStrict.Value;
        }
    }
}

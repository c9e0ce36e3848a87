/*
 * Prefixes diagnostic, diagnostic-warning and recoverable-error messages and picks their severity
 * from a strictness switch read from an environment variable. In strict mode each kind is raised
 * one level: diagnostics become normal messages, and diagnostic warnings and recoverable errors
 * become errors. Otherwise they are logged as verbose, message and warning.
 */
using System;

namespace PostSharp.Compiler.Client
{
    internal static class LoggerExtensions
    {
        private const string DiagnosticsMessagePrefix = "  (Diag)  ";
        private const string DiagnosticsWarningMessagePrefix = "(DiagWarning) ";
        private const string RecoverableErrorMessagePrefix = "(RecoverableError) ";
        private const string PostSharpHostStrictnessModeEnvironmentVariableName = "POSTSHARPHOST_STRICT";

        /// <summary>
        /// The cache is per thread, so each thread reads the environment variable once and does not
        /// see later changes to it.
        /// </summary>
        [ThreadStatic]
        private static bool? cachedIsStrict;

        public static void LogDiagnosticMessage(this ILogger logger, string format, params object[] args)
        {
            // The prefix becomes part of the format string and contains no braces, so the
            // placeholders in format still line up with args.
            var formatString = DiagnosticsMessagePrefix + format;
            if (IsStrict())
            {
                logger.LogMessage(formatString, args);
            }
            else
            {
                // Log diag messages as verbose to avoid noise in build output for users.
                logger.LogVerbose(formatString, args);
            }
        }

        public static void LogDiagnosticWarning(this ILogger logger, string format, params object[] args)
        {
            var formatString = DiagnosticsWarningMessagePrefix + format;
            if (IsStrict())
            {
                logger.LogError(formatString, args);
            }
            else
            {
                logger.LogMessage(formatString, args);
            }
        }

        public static void LogRecoverableError(this ILogger logger, string format, params object[] args)
        {
            var formatString = RecoverableErrorMessagePrefix + format;
            if (IsStrict())
            {
                logger.LogError(formatString, args);
            }
            else
            {
                logger.LogWarning(formatString, args);
            }
        }

        private static bool IsStrict()
        {
            // A null value means the variable has not yet been read on this thread.
            if (!cachedIsStrict.HasValue)
            {
                // Strict only when the variable equals "True", ignoring case; an unset variable
                // gives null through ?. and therefore false.
                cachedIsStrict =
                    Environment.GetEnvironmentVariable(PostSharpHostStrictnessModeEnvironmentVariableName)
                               ?.Equals("True", StringComparison.InvariantCultureIgnoreCase) ??
                    false;
            }

            return cachedIsStrict.Value;
        }
    }
}

/*
 * Wraps another logger and downgrades severities by mode. ErrorsAsWarnings turns errors into
 * warnings, ErrorsAndWarningsAsInfo turns both into messages, and any other mode passes them
 * through. Pre-formatted text lines get the same treatment by rewriting their severity markers.
 */
using PostSharp.Compiler.Client;
using System;

namespace PostSharp.MSBuild
{
    internal class LoggerAdapter : ILogger
    {
        private readonly ILogger logger;
        private readonly LoggerAdapterMode mode;

        internal LoggerAdapter(ILogger logger, LoggerAdapterMode mode)
        {
            this.logger = logger;
            this.mode = mode;
        }

        public void LogError(string format, params object[] args)
        {
            if (this.mode == LoggerAdapterMode.ErrorsAsWarnings)
            {
                this.logger.LogWarning(format, args);
            }
            else if (this.mode == LoggerAdapterMode.ErrorsAndWarningsAsInfo)
            {
                this.logger.LogMessage(format, args);
            }
            else
            {
                this.logger.LogError(format, args);
            }
        }

        /// <summary>
        /// In a downgraded mode the exception is reduced to its ToString text, so it reaches the
        /// wrapped logger as an ordinary warning or message.
        /// </summary>
        public void LogException(Exception e)
        {
            if (this.mode == LoggerAdapterMode.ErrorsAsWarnings)
            {
                this.logger.LogWarning($"Exception: {e}");
            }
            else if (this.mode == LoggerAdapterMode.ErrorsAndWarningsAsInfo)
            {
                this.logger.LogMessage($"Exception: {e}");
            }
            else
            {
                this.logger.LogException(e);
            }
        }

        public void LogMessage(string format, params object[] args)
        {
            this.logger.LogMessage(format, args);
        }

        /// <summary>
        /// Structured messages pass through unchanged in every mode.
        /// </summary>
        public void LogMessage(ClientMessage message)
        {
            this.logger.LogMessage(message);
        }

        public void LogMessageFromText(string lineOfText)
        {
            this.logger.LogMessageFromText(this.CleanMessage(lineOfText));
        }

        /// <summary>
        /// Verbose output goes to the wrapped logger as a normal message, whatever the mode.
        /// </summary>
        public void LogVerbose(string format, params object[] args)
        {
            this.logger.LogMessage(format, args);
        }

        public void LogWarning(string format, params object[] args)
        {
            if (this.mode == LoggerAdapterMode.ErrorsAndWarningsAsInfo)
            {
                this.logger.LogMessage(format, args);
            }
            else
            {
                this.logger.LogWarning(format, args);
            }
        }

        /// <summary>
        /// Rewrites markers such as "file.cs(3,5): error CS1002" to ": warning " or ": info ". Only
        /// the exact text ": error " or ": warning ", in lowercase with surrounding spaces, is
        /// replaced.
        /// </summary>
        private string CleanMessage(string message)
        {
            if (this.mode == LoggerAdapterMode.ErrorsAsWarnings)
            {
                return message.Replace(": error ", ": warning ");
            }

            if (this.mode == LoggerAdapterMode.ErrorsAndWarningsAsInfo)
            {
                return message.Replace(": error ", ": info ").Replace(": warning ", ": info ");
            }

            return message;
        }
    }
}

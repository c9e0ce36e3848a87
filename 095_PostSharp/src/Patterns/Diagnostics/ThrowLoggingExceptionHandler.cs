#pragma warning disable 1591 // Missing XML comment for publicly visible type or member
namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Logging exception handler that throw exceptions when an error occurs.
    /// </summary>
    public sealed class ThrowLoggingExceptionHandler : ILoggingExceptionHandler
    {
        #region ILoggingExceptionHandler Members

        /// <summary>
        /// Handles internal exceptions by throwing them.
        /// </summary>
        /// <param name="exceptionInfo">Information about the exception.</param>
        public void OnInternalException(LoggingExceptionInfo exceptionInfo)
        {
            throw new System.Exception("Internal logging exception.", exceptionInfo.Exception);
        }

        /// <summary>
        /// Handles invalid use by throwing the exception.
        /// </summary>
        /// <param name="callerInfo">The caller info.</param>
        /// <param name="source">The type of logging source.</param>
        /// <param name="message">The message (possibly a format string).</param>
        /// <param name="args">The argument (if the message is a format string).</param>
        public void OnInvalidUserCode(ref PostSharp.Patterns.Diagnostics.Contexts.CallerInfo callerInfo, LoggingTypeSource source, string message, params object[] args)
        {
            throw new System.InvalidOperationException(string.Format(message, args));
        }

        #endregion

#pragma warning restore 1591 // Missing XML comment for publicly visible type or member

        public static void Initialize()
        {
        }
    }
}

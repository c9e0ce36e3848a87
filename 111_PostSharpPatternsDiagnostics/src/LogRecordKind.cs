using System;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Kind of log record.
    /// </summary>
    [Flags]
    public enum LogRecordKind
    {
        /// <summary>
        /// The method entry.
        /// </summary>
        MethodEntry = 2,

        /// <summary>
        /// The method success.
        /// </summary>
        MethodSuccess = 4,

        /// <summary>
        /// The method exception.
        /// </summary>
        MethodException = 8,

        /// <summary>
        /// The method suspend.
        /// </summary>
        MethodSuspend = 16,

        /// <summary>
        /// The method resume.
        /// </summary>
        MethodResume = 32,

        /// <summary>
        /// The value changed.
        /// </summary>
        ValueChanged = 64
    }
}

using System;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Kind of log record.
    /// </summary>
    [Flags]
    public enum LogRecordKind
    {
        None = 0,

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
        AsyncMethodAwait = 16,

        /// <summary>
        /// The method resume.
        /// </summary>
        AsyncMethodResume = 32,

        /// <summary>
        /// The value changed.
        /// </summary>
        ValueChanged = 64,

        CustomRecord = 128,
        CustomActivityEntry = 256,
        CustomActivityException = 512,
        CustomActivitySuccess = 1024,
        CustomActivityFailure = 2048,
        IteratorYield = 4096,
        IteratorMoveNext = 8192,
        ExecutionPoint = 16384,
        MethodOvertime = 32768,
        CustomActivityExit = 65536
    }
}

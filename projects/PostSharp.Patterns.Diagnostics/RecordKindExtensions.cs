using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Classifies the kinds of records, contexts and levels.
    /// </summary>
    internal static class RecordKindExtensions
    {
        private const LogRecordKind openKinds = LogRecordKind.MethodEntry | LogRecordKind.AsyncMethodResume | LogRecordKind.CustomActivityEntry | LogRecordKind.IteratorMoveNext;

        private const LogRecordKind closeCustomActivityKinds = LogRecordKind.CustomActivitySuccess | LogRecordKind.CustomActivityFailure |
                                                               LogRecordKind.CustomActivityException | LogRecordKind.CustomActivityExit;

        private const LogRecordKind closeKinds = LogRecordKind.MethodSuccess | LogRecordKind.MethodException | LogRecordKind.MethodOvertime |
                                                 LogRecordKind.AsyncMethodAwait | LogRecordKind.IteratorYield | closeCustomActivityKinds;

        private const LogRecordKind customKinds = LogRecordKind.CustomRecord | LogRecordKind.CustomActivityEntry | closeCustomActivityKinds;

        /// <summary>
        /// Gets whether the record opens a (method, activity or iterator step) context and indents the records after it.
        /// </summary>
        public static bool IsOpen( this LogRecordKind kind ) => ( kind & openKinds ) != 0;

        /// <summary>
        /// Gets whether the record closes a context (or suspends it).
        /// </summary>
        public static bool IsClose( this LogRecordKind kind ) => ( kind & closeKinds ) != 0;

        public static bool IsCloseCustomActivity( this LogRecordKind kind ) => ( kind & closeCustomActivityKinds ) != 0;

        /// <summary>
        /// Gets whether the record comes from the manual logging API.
        /// </summary>
        public static bool IsCustom( this LogRecordKind kind ) => ( kind & customKinds ) != 0;

        /// <summary>
        /// Gets whether a context can be suspended and resumed (async methods and async activities).
        /// </summary>
        public static bool IsAsyncContextSegment( this LoggingContextKind kind )
            => kind == LoggingContextKind.AsyncMethod || kind == LoggingContextKind.AsyncCustomActivity;

        /// <summary>
        /// The flag of a level that is written regardless of the verbosity.
        /// </summary>
        internal const int ForceFlag = 0x40;

        public static LogLevel WithoutForce( this LogLevel level ) => (LogLevel) ( (int) level & ~ForceFlag );

        public static bool HasForce( this LogLevel level ) => ( (int) level & ForceFlag ) != 0;
    }
}

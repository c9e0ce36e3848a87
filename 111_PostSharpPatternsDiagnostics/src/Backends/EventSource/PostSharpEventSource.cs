using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    // ReSharper disable InconsistentNaming

    /// <summary>
    ///     An Event Tracing for Windows (ETW) or LTTng event source.
    /// </summary>
    [EventSourceAttribute( Name = "PostSharp-Patterns-Diagnostics" )]
    public partial class PostSharpEventSource : System.Diagnostics.Tracing.EventSource
    {
        /// <summary>
        ///     An event keyword.
        /// </summary>
        public static class Keywords
        {
            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.MethodEntry" /> events.
            /// </summary>
            public const EventKeywords MethodEntry = (EventKeywords) ((long) LogRecordKind.MethodEntry << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.MethodSuccess" /> events.
            /// </summary>
            public const EventKeywords MethodSuccess = (EventKeywords) ((long) LogRecordKind.MethodSuccess << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.MethodException" /> events.
            /// </summary>
            public const EventKeywords MethodException = (EventKeywords) ((long) LogRecordKind.MethodException << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.AsyncMethodAwait" /> events.
            /// </summary>
            public const EventKeywords AsyncMethodAwait = (EventKeywords) ((long) LogRecordKind.AsyncMethodAwait << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.AsyncMethodResume" /> events.
            /// </summary>
            public const EventKeywords AsyncMethodResume = (EventKeywords) ((long) LogRecordKind.AsyncMethodResume << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.ValueChanged" /> events.
            /// </summary>
            public const EventKeywords ValueChanged = (EventKeywords) ((long) LogRecordKind.ValueChanged << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.CustomRecord" /> events.
            /// </summary>
            public const EventKeywords CustomRecord = (EventKeywords) ((long) LogRecordKind.CustomRecord << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.CustomActivityEntry" /> events.
            /// </summary>
            public const EventKeywords CustomActivityEntry = (EventKeywords) ((long) LogRecordKind.CustomActivityEntry << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.CustomActivityException" /> events.
            /// </summary>
            public const EventKeywords CustomActivityException = (EventKeywords) ((long) LogRecordKind.CustomActivityException << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.CustomActivitySuccess" /> events.
            /// </summary>
            public const EventKeywords CustomActivitySuccess = (EventKeywords) ((long) LogRecordKind.CustomActivitySuccess << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.CustomActivityFailure" /> events.
            /// </summary>
            public const EventKeywords CustomActivityFailure = (EventKeywords) ((long) LogRecordKind.CustomActivityFailure << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.IteratorYield" /> events.
            /// </summary>
            public const EventKeywords IteratorYield = (EventKeywords) ((long) LogRecordKind.IteratorYield << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.IteratorMoveNext" /> events.
            /// </summary>
            public const EventKeywords IteratorMoveNext = (EventKeywords) ((long) LogRecordKind.IteratorMoveNext << 8);

            /// <summary>
            ///     Keyword of <see cref="LogRecordKind.ExecutionPoint" /> events.
            /// </summary>
            public const EventKeywords ExecutionPoint = (EventKeywords) ((long) LogRecordKind.ExecutionPoint << 8);
        }

        /// <summary>
        /// Union of every keyword in Keywords, so that IsEnabled(level) can ask about all record
        /// kinds in one call. A keyword added to Keywords must also be added here. Otherwise a
        /// session that enables only the new keyword makes IsEnabled(level) return false. Each
        /// keyword is its LogRecordKind value moved up eight bits, so a kind value of 4 becomes
        /// 0x400, and these keywords never use the low eight bits. Each kind gets its own bit only
        /// if the LogRecordKind values are themselves distinct single bits.
        /// </summary>
        private const EventKeywords
            allKeywords = Keywords.MethodEntry | Keywords.MethodSuccess | Keywords.MethodException |
                          Keywords.AsyncMethodAwait | Keywords.AsyncMethodResume | Keywords.ValueChanged |
                          Keywords.CustomRecord | Keywords.CustomActivityEntry | Keywords.CustomActivityException |
                          Keywords.CustomActivitySuccess | Keywords.CustomActivityFailure | Keywords.IteratorYield |
                          Keywords.IteratorMoveNext | Keywords.ExecutionPoint;

        /// <summary>
        ///     Tests if this <see cref="EventSource" /> is enabled at the level corresponding to a given <see cref="EventLevel" />.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <returns>
        ///     <c>True</c> if there is any enabled keyword for the <paramref name="level" />, otherwise <c>false</c>.
        /// </returns>
        public bool IsEnabled( EventLevel level )
        {
            // The base overload passes when the level is enabled and any of the given keyword bits
            // is enabled, so this returns true as soon as one record kind is on at that level,
            // without saying which one. EventSource levels are ordered, so asking about Error also
            // succeeds when a session enabled Warning or Verbose.
            return this.IsEnabled( level, allKeywords );
        }
    }

    // ReSharper restore InconsistentNaming
}

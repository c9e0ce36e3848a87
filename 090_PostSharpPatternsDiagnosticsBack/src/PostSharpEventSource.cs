/*
 * Publishes method entry, success, exception, suspend, resume and value-change records as typed
 * EventSource events under the name "PostSharp-Patterns-Diagnostics". Log is the entry point the
 * record builder calls, and it picks one of thirty event methods by logging level and record kind.
 * Each event method checks IsEnabled for its own level and keyword before calling WriteEvent, and
 * each Event attribute id matches the id passed to WriteEvent. The events form five blocks of six,
 * one block per EventSource level from Critical down to Verbose, with the six record kinds in the
 * same order inside every block.
 */
using System.Diagnostics.Tracing;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    [EventSourceAttribute(Name = "PostSharp-Patterns-Diagnostics")]
    public class PostSharpEventSource : System.Diagnostics.Tracing.EventSource
    {
        /// <summary>
        /// Shared instance used by Log and by EventSourceLoggingCategory; the private constructor
        /// keeps it the only object of this class.
        /// </summary>
        public static readonly PostSharpEventSource Instance = new PostSharpEventSource();

        /// <summary>
        /// One bit per record kind, so a listener can subscribe to a single kind, for example only
        /// exceptions by enabling MethodException.
        /// </summary>
        public static class Keywords
        {
            /// <summary>
            /// Values are distinct powers of two, from 0x1 to 0x20, so they combine with | without
            /// overlapping.
            /// </summary>
            public const EventKeywords MethodEntry = (EventKeywords) 0x1;
            public const EventKeywords MethodSuccess = (EventKeywords) 0x2;
            public const EventKeywords MethodException = (EventKeywords) 0x4;
            public const EventKeywords MethodSuspend = (EventKeywords) 0x8;
            public const EventKeywords MethodResume = (EventKeywords) 0x10;
            public const EventKeywords ValueChanged = (EventKeywords) 0x20;
        }

        /// <summary>
        /// Union of the six bits: 0x1 | 0x2 | 0x4 | 0x8 | 0x10 | 0x20 = 0x3F, which is 63. A new
        /// keyword has to be added here too, or IsEnabled below will not count a listener that
        /// enabled only that keyword.
        /// </summary>
        public const EventKeywords AllKeywords = Keywords.MethodEntry |
                                                 Keywords.MethodSuccess |
                                                 Keywords.MethodException |
                                                 Keywords.MethodSuspend |
                                                 Keywords.MethodResume |
                                                 Keywords.ValueChanged;
        /// <summary>
        /// Answers for one level across every keyword at once; EventSourceLoggingCategory calls it
        /// to skip building a record when no listener wants that level for any record kind. The
        /// per-event guards below then narrow the check to a single keyword.
        /// </summary>
        public bool IsEnabled( EventLevel level )
        {
            return base.IsEnabled( level, AllKeywords );
        }
        /// <summary>
        /// Critical block, ids 1 to 6. In every Message template, {0} is type, {1} member, {2}
        /// parameters and {3} exceptionType, so the type name travels in the payload but does not
        /// appear in the formatted text.
        /// </summary>
        [Event( 1, Message = "Entering: {1}{2}", Level = EventLevel.Critical, Keywords = Keywords.MethodEntry )]
        internal void MethodEntryCritical( string type, string member, string parameters )
        {
            // The guard repeats this event's own level and keyword, so a disabled event returns
            // before WriteEvent packs any arguments.
            if ( IsEnabled( EventLevel.Critical, Keywords.MethodEntry ) )
            {
                WriteEvent( 1, type, member, parameters );
            }
        }
        /// <summary>
        /// Critical success event, id 2; its template prints the member name followed directly by
        /// the parameters text.
        /// </summary>
        [Event( 2, Message = "Leaving: {1}{2}", Level = EventLevel.Critical, Keywords = Keywords.MethodSuccess )]
        internal void MethodSuccessCritical( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Critical, Keywords.MethodSuccess ) )
            {
                WriteEvent( 2, type, member, parameters );
            }
        }
        /// <summary>
        /// Only the exception events take a fourth string, and the template puts it first:
        /// exceptionType "InvalidOperationException", member "Save" and parameters "(...)" give
        /// "InvalidOperationException: Save(...)".
        /// </summary>
        [Event( 3, Message = "{3}: {1}{2}", Level = EventLevel.Critical, Keywords = Keywords.MethodException )]
        internal void MethodExceptionCritical( string type, string member, string parameters, string exceptionType )
        {
            if ( IsEnabled( EventLevel.Critical, Keywords.MethodException ) )
            {
                // WriteEvent has no overload for four strings, so this call goes through the
                // params object[] form and allocates an array; the guard above keeps that
                // allocation off the disabled path.
                WriteEvent( 3, type, member, parameters, exceptionType );
            }
        }
        /// <summary>
        /// Critical suspend event, id 4, which Log calls for a Fatal MethodSuspend record.
        /// </summary>
        [Event( 4, Message = "Suspending: {1}{2}", Level = EventLevel.Critical, Keywords = Keywords.MethodSuspend )]
        internal void MethodSuspendCritical( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Critical, Keywords.MethodSuspend ) )
            {
                WriteEvent( 4, type, member, parameters );
            }
        }
        /// <summary>
        /// Critical resume event, id 5, guarded by the MethodResume keyword rather than
        /// MethodSuspend.
        /// </summary>
        [Event( 5, Message = "Resuming: {1}{2}", Level = EventLevel.Critical, Keywords = Keywords.MethodResume )]
        internal void MethodResumeCritical( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Critical, Keywords.MethodResume ) )
            {
                WriteEvent( 5, type, member, parameters);
            }
        }
        /// <summary>
        /// Critical value-change event, id 6; with the builder's "from " prefix the text reads "The
        /// value of X is changing from ...".
        /// </summary>
        [Event( 6, Message = "The value of {1} is changing {2}.", Level = EventLevel.Critical, Keywords = Keywords.ValueChanged )]
        internal void ValueChangedCritical( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Critical, Keywords.ValueChanged ) )
            {
                WriteEvent( 6, type, member, parameters );
            }
        }
        /// <summary>
        /// Error block, ids 7 to 12, with the six kinds in the same order as the Critical block, so
        /// id = 6 × block index + kind position + 1; the Error block is index 1 and exception is
        /// position 2, giving 6 + 2 + 1 = 9.
        /// </summary>
        [Event( 7, Message = "Entering: {1}{2}", Level = EventLevel.Error, Keywords = Keywords.MethodEntry )]
        internal void MethodEntryError( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Error, Keywords.MethodEntry ) )
            {
                WriteEvent( 7, type, member, parameters );
            }
        }
        /// <summary>
        /// Error success event, id 8, which Log calls for LogLevel.Error with a MethodSuccess
        /// record.
        /// </summary>
        [Event( 8, Message = "Leaving: {1}{2}", Level = EventLevel.Error, Keywords = Keywords.MethodSuccess )]
        internal void MethodSuccessError( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Error, Keywords.MethodSuccess ) )
            {
                WriteEvent( 8, type, member, parameters );
            }
        }
        /// <summary>
        /// Error exception event, id 9; its exceptionType field is null whenever the builder's
        /// Exception was null.
        /// </summary>
        [Event( 9, Message = "{3}: {1}{2}", Level = EventLevel.Error, Keywords = Keywords.MethodException )]
        internal void MethodExceptionError( string type, string member, string parameters, string exceptionType )
        {
            if ( IsEnabled( EventLevel.Error, Keywords.MethodException ) )
            {
                WriteEvent( 9, type, member, parameters, exceptionType );
            }
        }
        /// <summary>
        /// Error suspend event, id 10, for MethodSuspend records logged at LogLevel.Error.
        /// </summary>
        [Event( 10, Message = "Suspending: {1}{2}", Level = EventLevel.Error, Keywords = Keywords.MethodSuspend )]
        internal void MethodSuspendError( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Error, Keywords.MethodSuspend ) )
            {
                WriteEvent( 10, type, member, parameters );
            }
        }
        /// <summary>
        /// Error resume event, id 11; its guard uses MethodResume, so it stays off when a listener
        /// enables only MethodSuspend.
        /// </summary>
        [Event( 11, Message = "Resuming: {1}{2}", Level = EventLevel.Error, Keywords = Keywords.MethodResume )]
        internal void MethodResumeError( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Error, Keywords.MethodResume ) )
            {
                WriteEvent( 11, type, member, parameters);
            }
        }
        /// <summary>
        /// Error value-change event, id 12, the last event of the Error block.
        /// </summary>
        [Event( 12, Message = "The value of {1} is changing {2}.", Level = EventLevel.Error, Keywords = Keywords.ValueChanged )]
        internal void ValueChangedError( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Error, Keywords.ValueChanged ) )
            {
                WriteEvent( 12, type, member, parameters );
            }
        }
        /// <summary>
        /// Warning block, ids 13 to 18, reached from LogLevel.Warning; it is block index 2, so its
        /// exception event is 12 + 2 + 1 = 15.
        /// </summary>
        [Event( 13, Message = "Entering: {1}{2}", Level = EventLevel.Warning, Keywords = Keywords.MethodEntry )]
        internal void MethodEntryWarning( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Warning, Keywords.MethodEntry ) )
            {
                WriteEvent( 13, type, member, parameters );
            }
        }
        /// <summary>
        /// Warning success event, id 14, guarded by Warning together with MethodSuccess.
        /// </summary>
        [Event( 14, Message = "Leaving: {1}{2}", Level = EventLevel.Warning, Keywords = Keywords.MethodSuccess )]
        internal void MethodSuccessWarning( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Warning, Keywords.MethodSuccess ) )
            {
                WriteEvent( 14, type, member, parameters );
            }
        }
        /// <summary>
        /// Warning exception event, id 15, the case worked through in the block comment above.
        /// </summary>
        [Event( 15, Message = "{3}: {1}{2}", Level = EventLevel.Warning, Keywords = Keywords.MethodException )]
        internal void MethodExceptionWarning( string type, string member, string parameters, string exceptionType )
        {
            if ( IsEnabled( EventLevel.Warning, Keywords.MethodException ) )
            {
                WriteEvent( 15, type, member, parameters, exceptionType );
            }
        }
        /// <summary>
        /// Warning suspend event, id 16, reached from LogLevel.Warning with MethodSuspend.
        /// </summary>
        [Event( 16, Message = "Suspending: {1}{2}", Level = EventLevel.Warning, Keywords = Keywords.MethodSuspend )]
        internal void MethodSuspendWarning( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Warning, Keywords.MethodSuspend ) )
            {
                WriteEvent( 16, type, member, parameters );
            }
        }
        /// <summary>
        /// Warning resume event, id 17, which Log calls for a Warning MethodResume record.
        /// </summary>
        [Event( 17, Message = "Resuming: {1}{2}", Level = EventLevel.Warning, Keywords = Keywords.MethodResume )]
        internal void MethodResumeWarning( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Warning, Keywords.MethodResume ) )
            {
                WriteEvent( 17, type, member, parameters);
            }
        }
        /// <summary>
        /// Warning value-change event, id 18, the last event of the Warning block.
        /// </summary>
        [Event( 18, Message = "The value of {1} is changing {2}.", Level = EventLevel.Warning, Keywords = Keywords.ValueChanged )]
        internal void ValueChangedWarning( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Warning, Keywords.ValueChanged ) )
            {
                WriteEvent( 18, type, member, parameters );
            }
        }
        /// <summary>
        /// Informational block, ids 19 to 24, reached from LogLevel.Info and from no other logging
        /// level.
        /// </summary>
        [Event( 19, Message = "Entering: {1}{2}", Level = EventLevel.Informational, Keywords = Keywords.MethodEntry )]
        internal void MethodEntryInformational( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Informational, Keywords.MethodEntry ) )
            {
                WriteEvent( 19, type, member, parameters );
            }
        }
        /// <summary>
        /// Informational success event, id 20 = 18 + 1 + 1.
        /// </summary>
        [Event( 20, Message = "Leaving: {1}{2}", Level = EventLevel.Informational, Keywords = Keywords.MethodSuccess )]
        internal void MethodSuccessInformational( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Informational, Keywords.MethodSuccess ) )
            {
                WriteEvent( 20, type, member, parameters );
            }
        }
        /// <summary>
        /// Informational exception event, id 21 = 18 + 2 + 1, with the same four-string payload as
        /// the other exception events.
        /// </summary>
        [Event( 21, Message = "{3}: {1}{2}", Level = EventLevel.Informational, Keywords = Keywords.MethodException )]
        internal void MethodExceptionInformational( string type, string member, string parameters, string exceptionType )
        {
            if ( IsEnabled( EventLevel.Informational, Keywords.MethodException ) )
            {
                WriteEvent( 21, type, member, parameters, exceptionType );
            }
        }
        /// <summary>
        /// Informational suspend event, id 22, guarded by Informational together with
        /// MethodSuspend.
        /// </summary>
        [Event( 22, Message = "Suspending: {1}{2}", Level = EventLevel.Informational, Keywords = Keywords.MethodSuspend )]
        internal void MethodSuspendInformational( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Informational, Keywords.MethodSuspend ) )
            {
                WriteEvent( 22, type, member, parameters );
            }
        }
        /// <summary>
        /// Informational resume event, id 23, which Log calls for an Info MethodResume record.
        /// </summary>
        [Event( 23, Message = "Resuming: {1}{2}", Level = EventLevel.Informational, Keywords = Keywords.MethodResume )]
        internal void MethodResumeInformational( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Informational, Keywords.MethodResume ) )
            {
                WriteEvent( 23, type, member, parameters );
            }
        }
        /// <summary>
        /// Informational value-change event, id 24, the last event of the Informational block.
        /// </summary>
        [Event( 24, Message = "The value of {1} is changing {2}.", Level = EventLevel.Informational, Keywords = Keywords.ValueChanged )]
        internal void ValueChangedInformational( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Informational, Keywords.ValueChanged ) )
            {
                WriteEvent( 24, type, member, parameters );
            }
        }
        /// <summary>
        /// Verbose block, ids 25 to 30, shared by LogLevel.Trace and LogLevel.Debug, so a listener
        /// cannot tell those two levels apart from the event alone.
        /// </summary>
        [Event( 25, Message = "Entering: {1}{2}", Level = EventLevel.Verbose, Keywords = Keywords.MethodEntry )]
        internal void MethodEntryVerbose( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Verbose, Keywords.MethodEntry ) )
            {
                WriteEvent( 25, type, member, parameters );
            }
        }
        /// <summary>
        /// Verbose success event, id 26, reached from both Trace and Debug success records.
        /// </summary>
        [Event( 26, Message = "Leaving: {1}{2}", Level = EventLevel.Verbose, Keywords = Keywords.MethodSuccess )]
        internal void MethodSuccessVerbose( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Verbose, Keywords.MethodSuccess ) )
            {
                WriteEvent( 26, type, member, parameters );
            }
        }
        /// <summary>
        /// Verbose exception event, id 27 = 24 + 2 + 1.
        /// </summary>
        [Event( 27, Message = "{3}: {1}{2}", Level = EventLevel.Verbose, Keywords = Keywords.MethodException )]
        internal void MethodExceptionVerbose( string type, string member, string parameters, string exceptionType )
        {
            if ( IsEnabled( EventLevel.Verbose, Keywords.MethodException ) )
            {
                WriteEvent( 27, type, member, parameters, exceptionType );
            }
        }
        /// <summary>
        /// Verbose suspend event, id 28, guarded by Verbose together with MethodSuspend.
        /// </summary>
        [Event( 28, Message = "Suspending: {1}{2}", Level = EventLevel.Verbose, Keywords = Keywords.MethodSuspend )]
        internal void MethodSuspendVerbose( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Verbose, Keywords.MethodSuspend ) )
            {
                WriteEvent( 28, type, member, parameters );
            }
        }
        /// <summary>
        /// Verbose resume event, id 29, which Log calls for a Trace or Debug MethodResume record.
        /// </summary>
        [Event( 29, Message = "Resuming: {1}{2}", Level = EventLevel.Verbose, Keywords = Keywords.MethodResume )]
        internal void MethodResumeVerbose( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Verbose, Keywords.MethodResume ) )
            {
                WriteEvent( 29, type, member, parameters);
            }
        }
        /// <summary>
        /// Last event, id 30 = 6 × 4 + 5 + 1; any new event needs an id that no existing event
        /// uses.
        /// </summary>
        [Event( 30, Message = "The value of {1} is changing {2}.", Level = EventLevel.Verbose, Keywords = Keywords.ValueChanged )]
        internal void ValueChangedVerbose( string type, string member, string parameters )
        {
            if ( IsEnabled( EventLevel.Verbose, Keywords.ValueChanged ) )
            {
                WriteEvent( 30, type, member, parameters );
            }
        }
        /// <summary>
        /// Private, so the static Instance above is the only object of this class, and nothing is
        /// passed to the base constructor.
        /// </summary>
        private PostSharpEventSource()
        {
        }
        /// <summary>
        /// Routes one record to at most one event: the outer switch picks the level block and the
        /// inner switch picks the event by record kind. For example, Fatal with MethodException
        /// calls MethodExceptionCritical, event id 3. exceptionType reaches only the exception
        /// events and is dropped for the other five kinds.
        /// </summary>
        internal static void Log( LogLevel logLevel, LogRecordKind recordKind, string type, string member, string parameters, string exceptionType )
        {
            // LogLevel.None and any level not listed match no case, so nothing is written; these
            // are the same levels for which the category's GetEventLevel returns null.
            switch ( logLevel )
            {
                // EventLevel has no Fatal value, so Fatal maps to Critical, matching GetEventLevel
                // in the category.
                case LogLevel.Fatal:
                    // The inner cases follow the order of the events inside each block.
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            Instance.MethodEntryCritical( type, member, parameters );
                            break;
                        case LogRecordKind.MethodSuccess:
                            Instance.MethodSuccessCritical( type, member, parameters );
                            break;
                        case LogRecordKind.MethodException:
                            Instance.MethodExceptionCritical( type, member, parameters, exceptionType );
                            break;
                        case LogRecordKind.MethodSuspend:
                            Instance.MethodSuspendCritical( type, member, parameters );
                            break;
                        case LogRecordKind.MethodResume:
                            Instance.MethodResumeCritical( type, member, parameters );
                            break;
                        // Value records become value-change events; a record kind not listed in an
                        // inner switch writes nothing.
                        case LogRecordKind.Value:
                            Instance.ValueChangedCritical( type, member, parameters  );
                            break;
                    }
                    break;
                case LogLevel.Error:
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            Instance.MethodEntryError( type, member, parameters );
                            break;
                        case LogRecordKind.MethodSuccess:
                            Instance.MethodSuccessError( type, member, parameters );
                            break;
                        case LogRecordKind.MethodException:
                            Instance.MethodExceptionError( type, member, parameters, exceptionType );
                            break;
                        case LogRecordKind.MethodSuspend:
                            Instance.MethodSuspendError( type, member, parameters );
                            break;
                        case LogRecordKind.MethodResume:
                            Instance.MethodResumeError( type, member, parameters );
                            break;
                        case LogRecordKind.Value:
                            Instance.ValueChangedError( type, member, parameters  );
                            break;
                    }
                    break;
                case LogLevel.Warning:
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            Instance.MethodEntryWarning( type, member, parameters );
                            break;
                        case LogRecordKind.MethodSuccess:
                            Instance.MethodSuccessWarning( type, member, parameters );
                            break;
                        case LogRecordKind.MethodException:
                            Instance.MethodExceptionWarning( type, member, parameters, exceptionType );
                            break;
                        case LogRecordKind.MethodSuspend:
                            Instance.MethodSuspendWarning( type, member, parameters );
                            break;
                        case LogRecordKind.MethodResume:
                            Instance.MethodResumeWarning( type, member, parameters );
                            break;
                        case LogRecordKind.Value:
                            Instance.ValueChangedWarning( type, member, parameters  );
                            break;
                    }
                    break;
                case LogLevel.Info:
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            Instance.MethodEntryInformational( type, member, parameters );
                            break;
                        case LogRecordKind.MethodSuccess:
                            Instance.MethodSuccessInformational( type, member, parameters );
                            break;
                        case LogRecordKind.MethodException:
                            Instance.MethodExceptionInformational( type, member, parameters, exceptionType );
                            break;
                        case LogRecordKind.MethodSuspend:
                            Instance.MethodSuspendInformational( type, member, parameters );
                            break;
                        case LogRecordKind.MethodResume:
                            Instance.MethodResumeInformational( type, member, parameters );
                            break;
                        case LogRecordKind.Value:
                            Instance.ValueChangedInformational( type, member, parameters  );
                            break;
                    }
                    break;
                // Trace and Debug share the Verbose block, as they do in the category's level
                // mapping.
                case LogLevel.Trace:
                case LogLevel.Debug:
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            Instance.MethodEntryVerbose( type, member, parameters );
                            break;
                        case LogRecordKind.MethodSuccess:
                            Instance.MethodSuccessVerbose( type, member, parameters );
                            break;
                        case LogRecordKind.MethodException:
                            Instance.MethodExceptionVerbose( type, member, parameters, exceptionType );
                            break;
                        case LogRecordKind.MethodSuspend:
                            Instance.MethodSuspendVerbose( type, member, parameters );
                            break;
                        case LogRecordKind.MethodResume:
                            Instance.MethodResumeVerbose( type, member, parameters );
                            break;
                        case LogRecordKind.Value:
                            Instance.ValueChangedVerbose( type, member, parameters  );
                            break;
                    }
                    break;
            }
        }
    }
}

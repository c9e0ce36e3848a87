/*
 * Publishes PostSharp log records as ETW events through System.Diagnostics.Tracing.EventSource.
 * The [Event] methods are never run: EventSource reads their attributes and parameter lists to
 * build the event manifest, which fixes for each id its task, opcode, level, version, message
 * template and a payload of four strings and an int. Log is the single write path. It maps a
 * LogRecordKind to an event id (using the LogLevel as well for custom records), pins the role,
 * type, context and message text, and hands five EventData entries to WriteEventCore in the same
 * order as those parameters. IsEnabled lets callers skip building records that no listener wants.
 */
using System;
using System.Diagnostics.Tracing;
using System.Runtime.InteropServices;
using PostSharp.Patterns.Diagnostics.Backends.EventSource;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    /// <summary>
    /// A <see cref="System.Diagnostics.Tracing.EventSource"/> that emits log messages using ETW.
    /// </summary>
    [EventSource( Name = "PostSharp-Patterns-Diagnostics" )]
    [Guid( "2c1bb382-ddd6-4f97-859c-7c21d3c726a4" )]
    public class PostSharpEventSource : System.Diagnostics.Tracing.EventSource
    {
        /// <summary>
        /// Thrown by every [Event] method body, because events are written only through Log.
        /// </summary>
        private const string invalidOperationExceptionMessage = "Use the Log method. This method is metadata-only.";
        /// <summary>
        /// Stamped as Version on every event declared below.
        /// </summary>
        private const byte version = 2;
        /// <summary>
        /// Message template shared by all events. The placeholders index the payload, so the
        /// rendered text shows role, type, context and message but not indentLevel, the fifth
        /// field.
        /// </summary>
        private const string format = "{0} | {1} | {2} | {3}";

        /// <summary>
        /// Identifies log events.
        /// </summary>
        public static class EventIds
        {
            /// <summary>
            /// Identifies method entry events.
            /// </summary>
            public const int MethodEntry = 1;

            /// <summary>
            /// Identifies method success events.
            /// </summary>
            public const int MethodSuccess = 2;

            /// <summary>
            /// Identifies method exception events.
            /// </summary>
            public const int MethodException = 3;

            /// <summary>
            /// Identifies method overtime events.
            /// </summary>
            public const int MethodOvertime = 4;

            /// <summary>
            /// Identifies async method await events.
            /// </summary>
            public const int AsyncMethodAwait = 5;

            /// <summary>
            /// Identifies async method resume events.
            /// </summary>
            public const int AsyncMethodResume = 6;

            /// <summary>
            /// Identifies value changed events.
            /// </summary>
            public const int ValueChanged = 7;

            /// <summary>
            /// Identifies custom verbose events.
            /// </summary>
            public const int CustomVerbose = 8;

            /// <summary>
            /// Identifies custom informational events.
            /// </summary>
            public const int CustomInfo = 9;

            /// <summary>
            /// Identifies custom warning events.
            /// </summary>
            public const int CustomWarning = 10;

            /// <summary>
            /// Identifies custom error events.
            /// </summary>
            public const int CustomError = 11;

            /// <summary>
            /// Identifies custom critical events.
            /// </summary>
            public const int CustomCritical = 12;

            /// <summary>
            /// Identifies custom activity entry events.
            /// </summary>
            public const int CustomActivityEntry = 13;

            /// <summary>
            /// Identifies custom activity exception events.
            /// </summary>
            public const int CustomActivityException = 14;

            /// <summary>
            /// Identifies custom activity success events.
            /// </summary>
            public const int CustomActivitySuccess = 15;

            /// <summary>
            /// Identifies custom activity failure events.
            /// </summary>
            public const int CustomActivityFailure = 16;

            /// <summary>
            /// Identifies iterator yield events.
            /// </summary>
            public const int IteratorYield = 17;

            /// <summary>
            /// Identifies iterator move-next events.
            /// </summary>
            public const int IteratorMoveNext = 18;

            /// <summary>
            /// Identifies execution point events.
            /// </summary>
            public const int ExecutionPoint = 19;

            /// <summary>
            /// Identifies custom activity exit events (same identifier as <see cref="CustomActivityFailure"/>).
            /// </summary>
            public const int CustomActivityExit = 16;
        }

        /// <summary>
        /// Identifies log tasks.
        /// </summary>
        public static class Tasks
        {
            /// <summary>
            /// Task for events in the Method group.
            /// </summary>
            public const EventTask Method = (EventTask) 1;

            /// <summary>
            /// Task for events in the CustomActivity group.
            /// </summary>
            public const EventTask CustomActivity = (EventTask) 2;

            /// <summary>
            /// Task for events in the Message group.
            /// </summary>
            public const EventTask Message = (EventTask) 3;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PostSharpEventSource"/> class.
        /// </summary>
        public PostSharpEventSource()
        {
        }

        /// <summary>
        /// Determines whether the current <see cref="PostSharpEventSource"/> is enabled.
        /// </summary>
        /// <param name="level">The <see cref="EventLevel"/>.</param>
        public bool IsEnabled(EventLevel level)
        {
            // Delegates to the base EventSource check with EventKeywords.None, so only the level
            // is tested. EventSourceLoggingTypeSource.IsBackendEnabled calls this after mapping a
            // LogLevel; for example, Info is tested as Informational.
            return this.IsEnabled( level, EventKeywords.None );
        }

        /// <summary>
        /// Logs a log message.
        /// </summary>
        /// <param name="logLevel">The message <see cref="LogLevel"/>.</param>
        /// <param name="recordKind">The record kind.</param>
        /// <param name="role">The log role name.</param>
        /// <param name="type">The type name.</param>
        /// <param name="contextDescription">The context description.</param>
        /// <param name="message">The message text.</param>
        /// <param name="indentLevel">The thread indent level.</param>
        [NonEvent]
        public unsafe void Log(
            LogLevel logLevel,
            LogRecordKind recordKind,
            string role,
            string type,
            UnsafeString contextDescription,
            UnsafeString message,
            int indentLevel )
        {
            // Every path that reaches WriteEventCore assigns this. The paths that don't assign it
            // either return or throw, as C# definite assignment requires.
            int eventId;

            // The id depends only on recordKind, except for CustomRecord, where logLevel picks
            // among ids 8 to 12. For all other kinds, logLevel is not consulted and the event
            // carries the level fixed in its [Event] attribute.
            switch ( recordKind )
            {
                case LogRecordKind.MethodEntry:
                    eventId = EventIds.MethodEntry;
                    break;

                case LogRecordKind.MethodSuccess:
                    eventId = EventIds.MethodSuccess;
                    break;

                case LogRecordKind.MethodOvertime:
                    eventId = EventIds.MethodOvertime;
                    break;

                case LogRecordKind.MethodException:
                    eventId = EventIds.MethodException;
                    break;

                case LogRecordKind.AsyncMethodAwait:
                    eventId = EventIds.AsyncMethodAwait;
                    break;

                case LogRecordKind.AsyncMethodResume:
                    eventId = EventIds.AsyncMethodResume;
                    break;

                case LogRecordKind.ValueChanged:
                    eventId = EventIds.ValueChanged;
                    break;

                // Example: a CustomRecord at Warning yields id 10, so it is emitted as
                // CustomWarning with EventLevel.Warning. Trace and Debug both yield id 8.
                case LogRecordKind.CustomRecord:
                    switch ( logLevel )
                    {
                        case LogLevel.None:
                            // A custom record at LogLevel.None is dropped: the method returns
                            // before touching any builder or buffer.
                            return;

                        case LogLevel.Trace:
                        case LogLevel.Debug:
                            eventId = EventIds.CustomVerbose;
                            break;

                        case LogLevel.Info:
                            eventId = EventIds.CustomInfo;
                            break;

                        case LogLevel.Warning:
                            eventId = EventIds.CustomWarning;
                            break;

                        case LogLevel.Error:
                            eventId = EventIds.CustomError;
                            break;

                        case LogLevel.Critical:
                            eventId = EventIds.CustomCritical;
                            break;

                        default:
                            // Unknown levels throw before any string builder is modified.
                            throw new ArgumentOutOfRangeException( nameof( logLevel ), logLevel, null );
                    }

                    break;

                case LogRecordKind.CustomActivityEntry:
                    eventId = EventIds.CustomActivityEntry;
                    break;

                case LogRecordKind.CustomActivityException:
                    eventId = EventIds.CustomActivityException;
                    break;

                case LogRecordKind.CustomActivitySuccess:
                    eventId = EventIds.CustomActivitySuccess;
                    break;

                case LogRecordKind.CustomActivityFailure:
                    eventId = EventIds.CustomActivityFailure;
                    break;

                case LogRecordKind.IteratorYield:
                    eventId = EventIds.IteratorYield;
                    break;

                case LogRecordKind.IteratorMoveNext:
                    eventId = EventIds.IteratorMoveNext;
                    break;

                case LogRecordKind.ExecutionPoint:
                    eventId = EventIds.ExecutionPoint;
                    break;
                // CustomActivityExit resolves to the same id as CustomActivityFailure, so both
                // record kinds are written as the same ETW event and cannot be told apart by id.
                case LogRecordKind.CustomActivityExit:
                    eventId = EventIds.CustomActivityExit;
                    break;
                default:
                    // Any other kind throws, before anything is pinned or written.
                    throw new ArgumentOutOfRangeException( nameof( recordKind ), recordKind, null );
            }

            UnsafeStringBuilder contextStringBuilder;

            // The context description is optional. When it is null, no builder is touched and
            // payload slot 2 is not filled below.
            if ( contextDescription != null )
            {
                contextStringBuilder = contextDescription.StringBuilder;
                // Prepares the buffer behind the UnsafeString to be read as a null-terminated
                // UTF-16 string, which matches the Length + 1 size given further down.
                contextStringBuilder.SetNullTermination();
            }
            else
            {
                contextStringBuilder = null;
            }

            // message must not be null, because its StringBuilder is read unconditionally.
            var stringBuilder = message.StringBuilder;
            stringBuilder.SetNullTermination();

            // Holds five entries, one per parameter of the metadata methods and in the same order:
            // role, type, context, message, indentLevel. The array lives on the stack only for
            // this call.
            var eventDataBuffer = stackalloc EventData[5];
            
            // Pinning stops the GC from moving type and role while WriteEventCore reads their raw
            // pointers. The pointers are valid only inside these blocks, so the write has to
            // happen in here.
            fixed ( char* typePointer = type )
            {
                fixed ( char* rolePointer = role )
                {
                    // Role
                    eventDataBuffer[0].DataPointer = (IntPtr)rolePointer;
                    // Sizes are in bytes and include the null char that .NET strings keep after
                    // their last character. For example, a 5-char role gives (5 + 1) * 2 = 12
                    // bytes. A null role throws on role.Length.
                    eventDataBuffer[0].Size = ( role.Length + 1 ) * sizeof(char);

                    // Type
                    eventDataBuffer[1].DataPointer = (IntPtr)typePointer;
                    // Same rule as role: type must be non-null, and its size counts one extra char
                    // for the terminator.
                    eventDataBuffer[1].Size = ( type.Length + 1 ) * sizeof(char);

                    // Context
                    if ( contextDescription != null )
                    {
                        eventDataBuffer[2].DataPointer = contextStringBuilder.Buffer;
                        // The size is taken from the UnsafeString's own Length, while the pointer
                        // is taken from its builder's buffer.
                        eventDataBuffer[2].Size = ( contextDescription.Length + 1 ) * sizeof(char);
                    }

                    // Text
                    eventDataBuffer[3].DataPointer = stringBuilder.Buffer;
                    // Example: a 40-char message gives (40 + 1) * 2 = 82 bytes.
                    eventDataBuffer[3].Size = ( message.Length + 1 ) * sizeof(char);

                    // Indent level
                    eventDataBuffer[4].DataPointer = (IntPtr)(&indentLevel);
                    // The indentLevel parameter's address stays valid for the whole call, so it
                    // needs no pinning. The 4 bytes match the int last parameter of the metadata
                    // methods.
                    eventDataBuffer[4].Size = sizeof(int);

                    // The id and the count of five must agree with the matching metadata method's
                    // id and parameter list, since consumers decode the payload by the manifest.
                    this.WriteEventCore( eventId, 5, eventDataBuffer );
                }
            }
        }

        /// <summary>
        /// Method entry opens a Start/Stop pair under Tasks.Method. MethodSuccess, MethodException
        /// and MethodOvertime close it with Stop.
        /// </summary>
        [Event( EventIds.MethodEntry, Task = Tasks.Method, Opcode = EventOpcode.Start, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void MethodEntry( string role, string type, string context, string message, int indentLevel )
        {
            // Never reached through Log, which writes id 1 directly with WriteEventCore; a direct
            // call throws.
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.MethodSuccess, Task = Tasks.Method, Opcode = EventOpcode.Stop, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void MethodSuccess( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// Exceptions are at Warning level. A session listening at Warning therefore sees them,
        /// while entries and successes, at Verbose, are filtered out.
        /// </summary>
        [Event( EventIds.MethodException, Task = Tasks.Method, Opcode = EventOpcode.Stop, Level = EventLevel.Warning, Version = version, Message = format )]
        internal void MethodException( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// Overtime is also a Stop at Warning level, so it shows up alongside exceptions at that
        /// level.
        /// </summary>
        [Event( EventIds.MethodOvertime, Task = Tasks.Method, Opcode = EventOpcode.Stop, Level = EventLevel.Warning, Version = version, Message = format )]
        internal void MethodOvertime( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// Await and resume use the Suspend and Resume opcodes within the Method task, marking
        /// where an async method yields and where it continues.
        /// </summary>
        [Event( EventIds.AsyncMethodAwait, Task = Tasks.Method, Opcode = EventOpcode.Suspend, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void AsyncMethodAwait( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.AsyncMethodResume, Task = Tasks.Method, Opcode = EventOpcode.Resume, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void AsyncMethodResume( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// ValueChanged sits in the Message task with the Info opcode, like the custom message
        /// events that follow.
        /// </summary>
        [Event( EventIds.ValueChanged, Task = Tasks.Message, Opcode = EventOpcode.Info, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void ValueChanged( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// The five custom message events differ only in id and level, from Verbose through
        /// Critical. Log selects among them by LogLevel.
        /// </summary>
        [Event( EventIds.CustomVerbose, Task = Tasks.Message, Opcode = EventOpcode.Info, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void CustomVerbose( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.CustomInfo, Task = Tasks.Message, Opcode = EventOpcode.Info, Level = EventLevel.Informational, Version = version, Message = format )]
        internal void CustomInfo( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.CustomWarning, Task = Tasks.Message, Opcode = EventOpcode.Info, Level = EventLevel.Warning, Version = version, Message = format )]
        internal void CustomWarning( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.CustomError, Task = Tasks.Message, Opcode = EventOpcode.Info, Level = EventLevel.Error, Version = version, Message = format )]
        internal void CustomError( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.CustomCritical, Task = Tasks.Message, Opcode = EventOpcode.Info, Level = EventLevel.Critical, Version = version, Message = format )]
        internal void CustomCritical( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// Custom activities form their own Start/Stop task. The exception and failure endings are
        /// at Warning, and success is at Verbose.
        /// </summary>
        [Event( EventIds.CustomActivityEntry, Task = Tasks.CustomActivity, Opcode = EventOpcode.Start, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void CustomActivityEntry( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.CustomActivityException, Task = Tasks.CustomActivity, Opcode = EventOpcode.Stop, Level = EventLevel.Warning, Version = version, Message = format )]
        internal void CustomActivityException( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.CustomActivitySuccess, Task = Tasks.CustomActivity, Opcode = EventOpcode.Stop, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void CustomActivitySuccess( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// Id 16 also carries CustomActivityExit records, which have no metadata method of their
        /// own.
        /// </summary>
        [Event( EventIds.CustomActivityFailure, Task = Tasks.CustomActivity, Opcode = EventOpcode.Stop, Level = EventLevel.Warning, Version = version, Message = format )]
        internal void CustomActivityFailure( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// Iterators reuse Tasks.Method. IteratorYield is a Stop and IteratorMoveNext is a Start,
        /// the same opcodes used for method exit and entry.
        /// </summary>
        [Event( EventIds.IteratorYield, Task = Tasks.Method, Opcode = EventOpcode.Stop, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void IteratorYield( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        [Event( EventIds.IteratorMoveNext, Task = Tasks.Method, Opcode = EventOpcode.Start, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void IteratorMoveNext( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }

        /// <summary>
        /// ExecutionPoint is a single Info-opcode event in the Method task, with no Start or Stop
        /// partner.
        /// </summary>
        [Event( EventIds.ExecutionPoint, Task = Tasks.Method, Opcode = EventOpcode.Info, Level = EventLevel.Verbose, Version = version, Message = format )]
        internal void ExecutionPoint( string role, string type, string context, string message, int indentLevel )
        {
            throw new InvalidOperationException( invalidOperationExceptionMessage );
        }
    }
}

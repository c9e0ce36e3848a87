/*
 * Sends log records to an EventSource as seventy fixed events, one for each pair of severity and
 * record kind, so that trace sessions can filter by EventLevel and by keyword. Log takes a
 * LogLevel and a LogRecordKind and uses nested switches to pick one event method. Each event
 * method checks IsEnabled for its own level and keyword, and only then calls WriteEvent with its
 * id and four payload values. Event ids run from 257 to 326 in five blocks of fourteen, from
 * Critical down to Verbose, and the kinds come in the same order inside every block. The
 * EventSource base class tracks which sessions are enabled; no other state is kept here.
 */
using System.Diagnostics.Tracing;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Backends.EventSource
{
    // ReSharper disable IdentifierTypo
    // ReSharper disable UseStringInterpolation
    public partial class PostSharpEventSource
    {
#pragma warning disable 642
        // Mute the C# compiler warning in Visual Studio.

        [Event(257,
               Level = EventLevel.Critical,
               Keywords = Keywords.MethodEntry,
               Message = "{3}{1} | {2}")]
        internal void LogMethodEntryCritical( string type, string context, string message, int indentLevel )
        {
            // Nothing is written unless a session has enabled Critical with a keyword mask that
            // overlaps MethodEntry, so a disabled event costs only this check and WriteEvent never
            // receives the four arguments.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.MethodEntry ) )
                this.WriteEvent( 257, type, context, message, indentLevel );
        }

        /// <summary>
        /// Ids follow 257 + 14 × block + position, with Critical as block 0 and MethodEntry as
        /// position 0; MethodSuccess at position 1 gives 257 + 0 + 1 = 258.
        /// </summary>
        [Event(258,
               Level = EventLevel.Critical,
               Keywords = Keywords.MethodSuccess,
               Message = "{3}{1} | {2}")]
        internal void LogMethodSuccessCritical( string type, string context, string message, int indentLevel )
        {
            // The id passed to WriteEvent must equal the id in the Event attribute above it,
            // because EventSource uses that id to find the event's level, keywords and message.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.MethodSuccess ) )
                this.WriteEvent( 258, type, context, message, indentLevel );
        }

        /// <summary>
        /// Message placeholders index the payload by parameter position: {0} is type, {1} context,
        /// {2} message and {3} indentLevel, so type travels in the payload but does not appear in
        /// the rendered text.
        /// </summary>
        [Event(259,
               Level = EventLevel.Critical,
               Keywords = Keywords.MethodException,
               Message = "{3}{1} | {2}")]
        internal void LogMethodExceptionCritical( string type, string context, string message, int indentLevel )
        {
            // Arguments reach WriteEvent in the same order as the parameters, which keeps the
            // payload field names and the message placeholders lined up with their values.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.MethodException ) )
                this.WriteEvent( 259, type, context, message, indentLevel );
        }

        /// <summary>
        /// With indentLevel 2, context "Foo" and message "awaiting", the template renders "2Foo |
        /// awaiting"; the indent appears as its decimal number, not as spaces.
        /// </summary>
        [Event(260,
               Level = EventLevel.Critical,
               Keywords = Keywords.AsyncMethodAwait,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodAwaitCritical( string type, string context, string message, int indentLevel )
        {
            // Critical has the lowest numeric value among the severity levels, so a session at any
            // level receives this event, provided its keywords admit AsyncMethodAwait.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.AsyncMethodAwait ) )
                this.WriteEvent( 260, type, context, message, indentLevel );
        }

        /// <summary>
        /// AsyncMethodResume is at position 4, which gives 257 + 4 = 261 in the Critical block.
        /// </summary>
        [Event(261,
               Level = EventLevel.Critical,
               Keywords = Keywords.AsyncMethodResume,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodResumeCritical( string type, string context, string message, int indentLevel )
        {
            // A session whose keyword mask is zero matches every keyword and takes this event on
            // its level alone; any other mask must share a bit with AsyncMethodResume.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.AsyncMethodResume ) )
                this.WriteEvent( 261, type, context, message, indentLevel );
        }

        /// <summary>
        /// Each keyword constant is its LogRecordKind value shifted left by 8 and is the same at
        /// every level, so filtering by keyword selects one kind across all five severity blocks.
        /// </summary>
        [Event(262,
               Level = EventLevel.Critical,
               Keywords = Keywords.ValueChanged,
               Message = "{3}{1} | {2}")]
        internal void LogValueChangedCritical( string type, string context, string message, int indentLevel )
        {
            // The level and keyword asked of IsEnabled match the attribute, so the check answers
            // exactly whether this declared event would reach a session.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.ValueChanged ) )
                this.WriteEvent( 262, type, context, message, indentLevel );
        }

        /// <summary>
        /// CustomRecord is at position 6, so its Critical id is 257 + 6 = 263; the Error, Warning,
        /// Informational and Verbose forms each add 14, giving 277, 291, 305 and 319.
        /// </summary>
        [Event(263,
               Level = EventLevel.Critical,
               Keywords = Keywords.CustomRecord,
               Message = "{3}{1} | {2}")]
        internal void LogCustomRecordCritical( string type, string context, string message, int indentLevel )
        {
            // Log reaches this method only when it is given LogLevel.Fatal together with
            // LogRecordKind.CustomRecord.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.CustomRecord ) )
                this.WriteEvent( 263, type, context, message, indentLevel );
        }

        /// <summary>
        /// CustomActivityEntry is at position 7: 257 + 7 = 264.
        /// </summary>
        [Event(264,
               Level = EventLevel.Critical,
               Keywords = Keywords.CustomActivityEntry,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityEntryCritical( string type, string context, string message, int indentLevel )
        {
            // When no session is listening, the whole method is one IsEnabled call, which keeps
            // disabled Critical logging cheap.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.CustomActivityEntry ) )
                this.WriteEvent( 264, type, context, message, indentLevel );
        }

        /// <summary>
        /// CustomActivityException at position 8 gives 257 + 8 = 265; this id order is fixed here
        /// and is separate from the numeric LogRecordKind values behind the keywords.
        /// </summary>
        [Event(265,
               Level = EventLevel.Critical,
               Keywords = Keywords.CustomActivityException,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityExceptionCritical( string type, string context, string message, int indentLevel )
        {
            // All seventy events share the same four-field payload, so a consumer can decode every
            // one of them with one layout and tell them apart by id, level and keyword.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.CustomActivityException ) )
                this.WriteEvent( 265, type, context, message, indentLevel );
        }

        /// <summary>
        /// CustomActivitySuccess is at position 9: 257 + 9 = 266.
        /// </summary>
        [Event(266,
               Level = EventLevel.Critical,
               Keywords = Keywords.CustomActivitySuccess,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivitySuccessCritical( string type, string context, string message, int indentLevel )
        {
            // This event shares its keyword with the Error, Warning, Informational and Verbose
            // CustomActivitySuccess events, so for a session only the level tells them apart.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.CustomActivitySuccess ) )
                this.WriteEvent( 266, type, context, message, indentLevel );
        }

        /// <summary>
        /// CustomActivityFailure is at position 10: 257 + 10 = 267.
        /// </summary>
        [Event(267,
               Level = EventLevel.Critical,
               Keywords = Keywords.CustomActivityFailure,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityFailureCritical( string type, string context, string message, int indentLevel )
        {
            // Log sends LogLevel.Fatal records to this block because EventLevel has no Fatal
            // member and Critical is its most severe level.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.CustomActivityFailure ) )
                this.WriteEvent( 267, type, context, message, indentLevel );
        }

        /// <summary>
        /// IteratorYield is at position 11: 257 + 11 = 268.
        /// </summary>
        [Event(268,
               Level = EventLevel.Critical,
               Keywords = Keywords.IteratorYield,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorYieldCritical( string type, string context, string message, int indentLevel )
        {
            // Both conditions must hold: the session level must admit Critical, and the keyword
            // mask must admit IteratorYield.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.IteratorYield ) )
                this.WriteEvent( 268, type, context, message, indentLevel );
        }

        /// <summary>
        /// IteratorMoveNext is at position 12: 257 + 12 = 269.
        /// </summary>
        [Event(269,
               Level = EventLevel.Critical,
               Keywords = Keywords.IteratorMoveNext,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorMoveNextCritical( string type, string context, string message, int indentLevel )
        {
            // Ids run without gaps from 257 to 326 and are grouped by level first and kind second,
            // the same nesting Log uses, so inserting a kind in the middle would shift every later
            // id.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.IteratorMoveNext ) )
                this.WriteEvent( 269, type, context, message, indentLevel );
        }

        /// <summary>
        /// ExecutionPoint, the last position at 13, closes the Critical block at 257 + 13 = 270;
        /// the Error block starts at 271.
        /// </summary>
        [Event(270,
               Level = EventLevel.Critical,
               Keywords = Keywords.ExecutionPoint,
               Message = "{3}{1} | {2}")]
        internal void LogExecutionPointCritical( string type, string context, string message, int indentLevel )
        {
            // A session enabled only for Critical sees just the fourteen events from 257 to 270.
            if ( this.IsEnabled( EventLevel.Critical, Keywords.ExecutionPoint ) )
                this.WriteEvent( 270, type, context, message, indentLevel );
        }

        /// <summary>
        /// The Error block starts at 257 + 14 × 1 = 271, with MethodEntry at position 0.
        /// </summary>
        [Event(271,
               Level = EventLevel.Error,
               Keywords = Keywords.MethodEntry,
               Message = "{3}{1} | {2}")]
        internal void LogMethodEntryError( string type, string context, string message, int indentLevel )
        {
            // A session enabled at Error receives this event and the whole Critical block, ids 257
            // to 284, because the blocks are ordered from most to least severe.
            if ( this.IsEnabled( EventLevel.Error, Keywords.MethodEntry ) )
                this.WriteEvent( 271, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, MethodSuccess is 271 + 1 = 272.
        /// </summary>
        [Event(272,
               Level = EventLevel.Error,
               Keywords = Keywords.MethodSuccess,
               Message = "{3}{1} | {2}")]
        internal void LogMethodSuccessError( string type, string context, string message, int indentLevel )
        {
            // Log maps LogLevel.Error directly to EventLevel.Error; the only level names that
            // change on the way are Fatal, Info, Trace and Debug.
            if ( this.IsEnabled( EventLevel.Error, Keywords.MethodSuccess ) )
                this.WriteEvent( 272, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, MethodException is 271 + 2 = 273; at Error it still carries the
        /// MethodException keyword, not a separate error keyword.
        /// </summary>
        [Event(273,
               Level = EventLevel.Error,
               Keywords = Keywords.MethodException,
               Message = "{3}{1} | {2}")]
        internal void LogMethodExceptionError( string type, string context, string message, int indentLevel )
        {
            // Severity comes from the caller's LogLevel and not from the record kind, so a
            // MethodException record can land in any of the five blocks.
            if ( this.IsEnabled( EventLevel.Error, Keywords.MethodException ) )
                this.WriteEvent( 273, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, AsyncMethodAwait is 271 + 3 = 274.
        /// </summary>
        [Event(274,
               Level = EventLevel.Error,
               Keywords = Keywords.AsyncMethodAwait,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodAwaitError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.AsyncMethodAwait ) )
                this.WriteEvent( 274, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, AsyncMethodResume is 271 + 4 = 275.
        /// </summary>
        [Event(275,
               Level = EventLevel.Error,
               Keywords = Keywords.AsyncMethodResume,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodResumeError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.AsyncMethodResume ) )
                this.WriteEvent( 275, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, ValueChanged is 271 + 5 = 276.
        /// </summary>
        [Event(276,
               Level = EventLevel.Error,
               Keywords = Keywords.ValueChanged,
               Message = "{3}{1} | {2}")]
        internal void LogValueChangedError( string type, string context, string message, int indentLevel )
        {
            // A session with keywords MethodEntry and ValueChanged at Error receives four events:
            // 257, 262, 271 and 276.
            if ( this.IsEnabled( EventLevel.Error, Keywords.ValueChanged ) )
                this.WriteEvent( 276, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, CustomRecord is 271 + 6 = 277.
        /// </summary>
        [Event(277,
               Level = EventLevel.Error,
               Keywords = Keywords.CustomRecord,
               Message = "{3}{1} | {2}")]
        internal void LogCustomRecordError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.CustomRecord ) )
                this.WriteEvent( 277, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, CustomActivityEntry is 271 + 7 = 278.
        /// </summary>
        [Event(278,
               Level = EventLevel.Error,
               Keywords = Keywords.CustomActivityEntry,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityEntryError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.CustomActivityEntry ) )
                this.WriteEvent( 278, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, CustomActivityException is 271 + 8 = 279.
        /// </summary>
        [Event(279,
               Level = EventLevel.Error,
               Keywords = Keywords.CustomActivityException,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityExceptionError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.CustomActivityException ) )
                this.WriteEvent( 279, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, CustomActivitySuccess is 271 + 9 = 280.
        /// </summary>
        [Event(280,
               Level = EventLevel.Error,
               Keywords = Keywords.CustomActivitySuccess,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivitySuccessError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.CustomActivitySuccess ) )
                this.WriteEvent( 280, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, CustomActivityFailure is 271 + 10 = 281.
        /// </summary>
        [Event(281,
               Level = EventLevel.Error,
               Keywords = Keywords.CustomActivityFailure,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityFailureError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.CustomActivityFailure ) )
                this.WriteEvent( 281, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, IteratorYield is 271 + 11 = 282.
        /// </summary>
        [Event(282,
               Level = EventLevel.Error,
               Keywords = Keywords.IteratorYield,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorYieldError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.IteratorYield ) )
                this.WriteEvent( 282, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Error block, IteratorMoveNext is 271 + 12 = 283.
        /// </summary>
        [Event(283,
               Level = EventLevel.Error,
               Keywords = Keywords.IteratorMoveNext,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorMoveNextError( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Error, Keywords.IteratorMoveNext ) )
                this.WriteEvent( 283, type, context, message, indentLevel );
        }

        /// <summary>
        /// ExecutionPoint closes the Error block at 271 + 13 = 284, the one id in this class that
        /// equals its own position number from 257 onward plus 27.
        /// </summary>
        [Event(284,
               Level = EventLevel.Error,
               Keywords = Keywords.ExecutionPoint,
               Message = "{3}{1} | {2}")]
        internal void LogExecutionPointError( string type, string context, string message, int indentLevel )
        {
            // No value is returned, so a caller cannot tell whether this or any other event method
            // actually wrote anything.
            if ( this.IsEnabled( EventLevel.Error, Keywords.ExecutionPoint ) )
                this.WriteEvent( 284, type, context, message, indentLevel );
        }

        /// <summary>
        /// The Warning block starts at 257 + 14 × 2 = 285.
        /// </summary>
        [Event(285,
               Level = EventLevel.Warning,
               Keywords = Keywords.MethodEntry,
               Message = "{3}{1} | {2}")]
        internal void LogMethodEntryWarning( string type, string context, string message, int indentLevel )
        {
            // A session at Warning admits this event and everything more severe, ids 257 through
            // 298.
            if ( this.IsEnabled( EventLevel.Warning, Keywords.MethodEntry ) )
                this.WriteEvent( 285, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, MethodSuccess is 285 + 1 = 286.
        /// </summary>
        [Event(286,
               Level = EventLevel.Warning,
               Keywords = Keywords.MethodSuccess,
               Message = "{3}{1} | {2}")]
        internal void LogMethodSuccessWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.MethodSuccess ) )
                this.WriteEvent( 286, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, MethodException is 285 + 2 = 287.
        /// </summary>
        [Event(287,
               Level = EventLevel.Warning,
               Keywords = Keywords.MethodException,
               Message = "{3}{1} | {2}")]
        internal void LogMethodExceptionWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.MethodException ) )
                this.WriteEvent( 287, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, AsyncMethodAwait is 285 + 3 = 288.
        /// </summary>
        [Event(288,
               Level = EventLevel.Warning,
               Keywords = Keywords.AsyncMethodAwait,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodAwaitWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.AsyncMethodAwait ) )
                this.WriteEvent( 288, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, AsyncMethodResume is 285 + 4 = 289.
        /// </summary>
        [Event(289,
               Level = EventLevel.Warning,
               Keywords = Keywords.AsyncMethodResume,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodResumeWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.AsyncMethodResume ) )
                this.WriteEvent( 289, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, ValueChanged is 257 + 28 + 5 = 290.
        /// </summary>
        [Event(290,
               Level = EventLevel.Warning,
               Keywords = Keywords.ValueChanged,
               Message = "{3}{1} | {2}")]
        internal void LogValueChangedWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.ValueChanged ) )
                this.WriteEvent( 290, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, CustomRecord is 285 + 6 = 291.
        /// </summary>
        [Event(291,
               Level = EventLevel.Warning,
               Keywords = Keywords.CustomRecord,
               Message = "{3}{1} | {2}")]
        internal void LogCustomRecordWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.CustomRecord ) )
                this.WriteEvent( 291, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, CustomActivityEntry is 285 + 7 = 292.
        /// </summary>
        [Event(292,
               Level = EventLevel.Warning,
               Keywords = Keywords.CustomActivityEntry,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityEntryWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.CustomActivityEntry ) )
                this.WriteEvent( 292, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, CustomActivityException is 285 + 8 = 293.
        /// </summary>
        [Event(293,
               Level = EventLevel.Warning,
               Keywords = Keywords.CustomActivityException,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityExceptionWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.CustomActivityException ) )
                this.WriteEvent( 293, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, CustomActivitySuccess is 285 + 9 = 294.
        /// </summary>
        [Event(294,
               Level = EventLevel.Warning,
               Keywords = Keywords.CustomActivitySuccess,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivitySuccessWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.CustomActivitySuccess ) )
                this.WriteEvent( 294, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, CustomActivityFailure is 285 + 10 = 295.
        /// </summary>
        [Event(295,
               Level = EventLevel.Warning,
               Keywords = Keywords.CustomActivityFailure,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityFailureWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.CustomActivityFailure ) )
                this.WriteEvent( 295, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, IteratorYield is 285 + 11 = 296.
        /// </summary>
        [Event(296,
               Level = EventLevel.Warning,
               Keywords = Keywords.IteratorYield,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorYieldWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.IteratorYield ) )
                this.WriteEvent( 296, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Warning block, IteratorMoveNext is 285 + 12 = 297.
        /// </summary>
        [Event(297,
               Level = EventLevel.Warning,
               Keywords = Keywords.IteratorMoveNext,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorMoveNextWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.IteratorMoveNext ) )
                this.WriteEvent( 297, type, context, message, indentLevel );
        }

        /// <summary>
        /// ExecutionPoint closes the Warning block at 285 + 13 = 298.
        /// </summary>
        [Event(298,
               Level = EventLevel.Warning,
               Keywords = Keywords.ExecutionPoint,
               Message = "{3}{1} | {2}")]
        internal void LogExecutionPointWarning( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Warning, Keywords.ExecutionPoint ) )
                this.WriteEvent( 298, type, context, message, indentLevel );
        }

        /// <summary>
        /// The Informational block starts at 257 + 14 × 3 = 299 and is where Log sends
        /// LogLevel.Info records.
        /// </summary>
        [Event(299,
               Level = EventLevel.Informational,
               Keywords = Keywords.MethodEntry,
               Message = "{3}{1} | {2}")]
        internal void LogMethodEntryInformational( string type, string context, string message, int indentLevel )
        {
            // A session at Informational admits ids 257 through 312 and leaves out the Verbose
            // block only.
            if ( this.IsEnabled( EventLevel.Informational, Keywords.MethodEntry ) )
                this.WriteEvent( 299, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, MethodSuccess is 299 + 1 = 300.
        /// </summary>
        [Event(300,
               Level = EventLevel.Informational,
               Keywords = Keywords.MethodSuccess,
               Message = "{3}{1} | {2}")]
        internal void LogMethodSuccessInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.MethodSuccess ) )
                this.WriteEvent( 300, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, MethodException is 299 + 2 = 301.
        /// </summary>
        [Event(301,
               Level = EventLevel.Informational,
               Keywords = Keywords.MethodException,
               Message = "{3}{1} | {2}")]
        internal void LogMethodExceptionInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.MethodException ) )
                this.WriteEvent( 301, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, AsyncMethodAwait is 299 + 3 = 302.
        /// </summary>
        [Event(302,
               Level = EventLevel.Informational,
               Keywords = Keywords.AsyncMethodAwait,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodAwaitInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.AsyncMethodAwait ) )
                this.WriteEvent(
                    302, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, AsyncMethodResume is 299 + 4 = 303.
        /// </summary>
        [Event(303,
               Level = EventLevel.Informational,
               Keywords = Keywords.AsyncMethodResume,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodResumeInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.AsyncMethodResume ) )
                this.WriteEvent(
                    303, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, ValueChanged is 299 + 5 = 304.
        /// </summary>
        [Event(304,
               Level = EventLevel.Informational,
               Keywords = Keywords.ValueChanged,
               Message = "{3}{1} | {2}")]
        internal void LogValueChangedInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.ValueChanged ) )
                this.WriteEvent( 304, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, CustomRecord is 299 + 6 = 305.
        /// </summary>
        [Event(305,
               Level = EventLevel.Informational,
               Keywords = Keywords.CustomRecord,
               Message = "{3}{1} | {2}")]
        internal void LogCustomRecordInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.CustomRecord ) )
                this.WriteEvent( 305, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, CustomActivityEntry is 299 + 7 = 306.
        /// </summary>
        [Event(306,
               Level = EventLevel.Informational,
               Keywords = Keywords.CustomActivityEntry,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityEntryInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.CustomActivityEntry ) )
                this.WriteEvent(
                    306, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, CustomActivityException is 299 + 8 = 307.
        /// </summary>
        [Event(307,
               Level = EventLevel.Informational,
               Keywords = Keywords.CustomActivityException,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityExceptionInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.CustomActivityException ) )
                this.WriteEvent(
                    307, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, CustomActivitySuccess is 299 + 9 = 308.
        /// </summary>
        [Event(308,
               Level = EventLevel.Informational,
               Keywords = Keywords.CustomActivitySuccess,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivitySuccessInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.CustomActivitySuccess ) )
                this.WriteEvent(
                    308, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, CustomActivityFailure is 299 + 10 = 309.
        /// </summary>
        [Event(309,
               Level = EventLevel.Informational,
               Keywords = Keywords.CustomActivityFailure,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityFailureInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.CustomActivityFailure ) )
                this.WriteEvent(
                    309, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, IteratorYield is 299 + 11 = 310.
        /// </summary>
        [Event(310,
               Level = EventLevel.Informational,
               Keywords = Keywords.IteratorYield,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorYieldInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.IteratorYield ) )
                this.WriteEvent( 310, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Informational block, IteratorMoveNext is 299 + 12 = 311.
        /// </summary>
        [Event(311,
               Level = EventLevel.Informational,
               Keywords = Keywords.IteratorMoveNext,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorMoveNextInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.IteratorMoveNext ) )
                this.WriteEvent(
                    311, type, context, message, indentLevel );
        }

        /// <summary>
        /// ExecutionPoint closes the Informational block at 299 + 13 = 312.
        /// </summary>
        [Event(312,
               Level = EventLevel.Informational,
               Keywords = Keywords.ExecutionPoint,
               Message = "{3}{1} | {2}")]
        internal void LogExecutionPointInformational( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Informational, Keywords.ExecutionPoint ) )
                this.WriteEvent(
                    312, type, context, message, indentLevel );
        }

        /// <summary>
        /// The Verbose block starts at 257 + 14 × 4 = 313 and receives both LogLevel.Trace and
        /// LogLevel.Debug records from Log.
        /// </summary>
        [Event(313,
               Level = EventLevel.Verbose,
               Keywords = Keywords.MethodEntry,
               Message = "{3}{1} | {2}")]
        internal void LogMethodEntryVerbose( string type, string context, string message, int indentLevel )
        {
            // Verbose is the least severe EventLevel, so only a session enabled at Verbose, or at
            // LogAlways, which admits every level, gets past this check.
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.MethodEntry ) )
                this.WriteEvent( 313, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, MethodSuccess is 313 + 1 = 314; a Verbose session with keywords
        /// MethodEntry and MethodSuccess receives ten events: 257, 258, 271, 272, 285, 286, 299,
        /// 300, 313 and 314.
        /// </summary>
        [Event(314,
               Level = EventLevel.Verbose,
               Keywords = Keywords.MethodSuccess,
               Message = "{3}{1} | {2}")]
        internal void LogMethodSuccessVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.MethodSuccess ) )
                this.WriteEvent( 314, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, MethodException is 313 + 2 = 315.
        /// </summary>
        [Event(315,
               Level = EventLevel.Verbose,
               Keywords = Keywords.MethodException,
               Message = "{3}{1} | {2}")]
        internal void LogMethodExceptionVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.MethodException ) )
                this.WriteEvent( 315, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, AsyncMethodAwait is 313 + 3 = 316.
        /// </summary>
        [Event(316,
               Level = EventLevel.Verbose,
               Keywords = Keywords.AsyncMethodAwait,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodAwaitVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.AsyncMethodAwait ) )
                this.WriteEvent( 316, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, AsyncMethodResume is 313 + 4 = 317.
        /// </summary>
        [Event(317,
               Level = EventLevel.Verbose,
               Keywords = Keywords.AsyncMethodResume,
               Message = "{3}{1} | {2}")]
        internal void LogAsyncMethodResumeVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.AsyncMethodResume ) )
                this.WriteEvent( 317, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, ValueChanged is 313 + 5 = 318.
        /// </summary>
        [Event(318,
               Level = EventLevel.Verbose,
               Keywords = Keywords.ValueChanged,
               Message = "{3}{1} | {2}")]
        internal void LogValueChangedVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.ValueChanged ) )
                this.WriteEvent( 318, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, CustomRecord is 313 + 6 = 319.
        /// </summary>
        [Event(319,
               Level = EventLevel.Verbose,
               Keywords = Keywords.CustomRecord,
               Message = "{3}{1} | {2}")]
        internal void LogCustomRecordVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.CustomRecord ) )
                this.WriteEvent( 319, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, CustomActivityEntry is 313 + 7 = 320.
        /// </summary>
        [Event(320,
               Level = EventLevel.Verbose,
                 Keywords = Keywords.CustomActivityEntry,
               Message = "{3}{1} | {2}" )]
        internal void LogCustomActivityEntryVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.CustomActivityEntry ) )
                this.WriteEvent( 320, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, CustomActivityException is 313 + 8 = 321.
        /// </summary>
        [Event(321,
               Level = EventLevel.Verbose,
               Keywords = Keywords.CustomActivityException,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityExceptionVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.CustomActivityException ) )
                this.WriteEvent(
                    321, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, CustomActivitySuccess is 313 + 9 = 322.
        /// </summary>
        [Event(322,
               Level = EventLevel.Verbose,
               Keywords = Keywords.CustomActivitySuccess,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivitySuccessVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.CustomActivitySuccess ) )
                this.WriteEvent(
                    322, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, CustomActivityFailure is 313 + 10 = 323.
        /// </summary>
        [Event(323,
               Level = EventLevel.Verbose,
               Keywords = Keywords.CustomActivityFailure,
               Message = "{3}{1} | {2}")]
        internal void LogCustomActivityFailureVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.CustomActivityFailure ) )
                this.WriteEvent(
                    323, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, IteratorYield is 313 + 11 = 324.
        /// </summary>
        [Event(324,
               Level = EventLevel.Verbose,
               Keywords = Keywords.IteratorYield,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorYieldVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.IteratorYield ) )
                this.WriteEvent( 324, type, context, message, indentLevel );
        }

        /// <summary>
        /// In the Verbose block, IteratorMoveNext is 313 + 12 = 325.
        /// </summary>
        [Event(325,
               Level = EventLevel.Verbose,
               Keywords = Keywords.IteratorMoveNext,
               Message = "{3}{1} | {2}")]
        internal void LogIteratorMoveNextVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.IteratorMoveNext ) )
                this.WriteEvent(
                    325, type, context, message, indentLevel );
        }

        /// <summary>
        /// ExecutionPoint is the last event, at 257 + 14 × 4 + 13 = 326, the highest id in the
        /// class.
        /// </summary>
        [Event(326,
               Level = EventLevel.Verbose,
               Keywords = Keywords.ExecutionPoint,
               Message = "{3}{1} | {2}")]
        internal void LogExecutionPointVerbose( string type, string context, string message, int indentLevel )
        {
            if ( this.IsEnabled( EventLevel.Verbose, Keywords.ExecutionPoint ) )
                this.WriteEvent( 326, type, context, message, indentLevel );
        }

        /// <summary>
        /// Picks one of the seventy event methods from a LogLevel and a LogRecordKind and passes
        /// the four values through unchanged. It makes no IsEnabled check of its own and leaves
        /// that to the chosen method. A caller that wants to avoid building message text can first
        /// ask IsEnabled(EventLevel), which tests all fourteen keywords at once.
        /// </summary>
        internal void Log( LogLevel logLevel, LogRecordKind recordKind, string type, string context, string message,
                           int indentLevel )
        {
            // The outer switch picks the severity block; a LogLevel that no case names falls out
            // of the switch, and nothing is written and no error is raised.
            switch ( logLevel )
            {
                // EventLevel has no Fatal, so Fatal records go to the Critical events, ids 257 to
                // 270.
                case LogLevel.Fatal:
                    // Each inner switch lists the fourteen kinds in id order; a LogRecordKind not
                    // listed leaves the switch without writing anything.
                    switch ( recordKind )
                    {
                        // For example, Fatal with MethodEntry reaches LogMethodEntryCritical,
                        // which writes id 257 only if Critical and MethodEntry are enabled.
                        case LogRecordKind.MethodEntry:
                            this.LogMethodEntryCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodSuccess:
                            this.LogMethodSuccessCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodException:
                            this.LogMethodExceptionCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodAwait:
                            this.LogAsyncMethodAwaitCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodResume:
                            this.LogAsyncMethodResumeCritical( type, context, message, indentLevel );
                            break;

                        // Fatal with ValueChanged resolves here to id 262.
                        case LogRecordKind.ValueChanged:
                            this.LogValueChangedCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomRecord:
                            this.LogCustomRecordCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityEntry:
                            this.LogCustomActivityEntryCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityException:
                            this.LogCustomActivityExceptionCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivitySuccess:
                            this.LogCustomActivitySuccessCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityFailure:
                            this.LogCustomActivityFailureCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorYield:
                            this.LogIteratorYieldCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorMoveNext:
                            this.LogIteratorMoveNextCritical( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.ExecutionPoint:
                            this.LogExecutionPointCritical( type, context, message, indentLevel );
                            break;
                    }

                    // C# does not let one switch section fall into the next, so this break is
                    // required after each level's inner switch.
                    break;

                // Error records go to events 271 to 284, with no change of level name.
                case LogLevel.Error:
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            this.LogMethodEntryError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodSuccess:
                            this.LogMethodSuccessError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodException:
                            this.LogMethodExceptionError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodAwait:
                            this.LogAsyncMethodAwaitError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodResume:
                            this.LogAsyncMethodResumeError( type, context, message, indentLevel );
                            break;

                        // Error with ValueChanged resolves to id 276, fourteen above its Critical
                        // counterpart.
                        case LogRecordKind.ValueChanged:
                            this.LogValueChangedError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomRecord:
                            this.LogCustomRecordError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityEntry:
                            this.LogCustomActivityEntryError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityException:
                            this.LogCustomActivityExceptionError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivitySuccess:
                            this.LogCustomActivitySuccessError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityFailure:
                            this.LogCustomActivityFailureError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorYield:
                            this.LogIteratorYieldError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorMoveNext:
                            this.LogIteratorMoveNextError( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.ExecutionPoint:
                            this.LogExecutionPointError( type, context, message, indentLevel );
                            break;
                    }

                    break;
                // Warning records go to events 285 to 298.
                case LogLevel.Warning:
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            this.LogMethodEntryWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodSuccess:
                            this.LogMethodSuccessWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodException:
                            this.LogMethodExceptionWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodAwait:
                            this.LogAsyncMethodAwaitWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodResume:
                            this.LogAsyncMethodResumeWarning( type, context, message, indentLevel );
                            break;

                        // Warning with ValueChanged resolves to id 290.
                        case LogRecordKind.ValueChanged:
                            this.LogValueChangedWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomRecord:
                            this.LogCustomRecordWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityEntry:
                            this.LogCustomActivityEntryWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityException:
                            this.LogCustomActivityExceptionWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivitySuccess:
                            this.LogCustomActivitySuccessWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityFailure:
                            this.LogCustomActivityFailureWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorYield:
                            this.LogIteratorYieldWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorMoveNext:
                            this.LogIteratorMoveNextWarning( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.ExecutionPoint:
                            this.LogExecutionPointWarning( type, context, message, indentLevel );
                            break;
                    }

                    break;
                // LogLevel.Info maps to EventLevel.Informational, events 299 to 312.
                case LogLevel.Info:
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            this.LogMethodEntryInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodSuccess:
                            this.LogMethodSuccessInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodException:
                            this.LogMethodExceptionInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodAwait:
                            this.LogAsyncMethodAwaitInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodResume:
                            this.LogAsyncMethodResumeInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.ValueChanged:
                            this.LogValueChangedInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomRecord:
                            this.LogCustomRecordInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityEntry:
                            this.LogCustomActivityEntryInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityException:
                            this.LogCustomActivityExceptionInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivitySuccess:
                            this.LogCustomActivitySuccessInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityFailure:
                            this.LogCustomActivityFailureInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorYield:
                            this.LogIteratorYieldInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorMoveNext:
                            this.LogIteratorMoveNextInformational( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.ExecutionPoint:
                            this.LogExecutionPointInformational( type, context, message, indentLevel );
                            break;
                    }

                    break;
                // Trace and Debug share this section because EventLevel has nothing below Verbose,
                // so both land on events 313 to 326 and cannot be told apart in the trace.
                case LogLevel.Trace:
                case LogLevel.Debug:
                    switch ( recordKind )
                    {
                        case LogRecordKind.MethodEntry:
                            this.LogMethodEntryVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodSuccess:
                            this.LogMethodSuccessVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.MethodException:
                            this.LogMethodExceptionVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodAwait:
                            this.LogAsyncMethodAwaitVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.AsyncMethodResume:
                            this.LogAsyncMethodResumeVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.ValueChanged:
                            this.LogValueChangedVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomRecord:
                            this.LogCustomRecordVerbose( type, context, message, indentLevel );
                            break;

                        // For example, Debug with CustomActivityEntry resolves here to
                        // LogCustomActivityEntryVerbose and id 320.
                        case LogRecordKind.CustomActivityEntry:
                            this.LogCustomActivityEntryVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityException:
                            this.LogCustomActivityExceptionVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivitySuccess:
                            this.LogCustomActivitySuccessVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.CustomActivityFailure:
                            this.LogCustomActivityFailureVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorYield:
                            this.LogIteratorYieldVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.IteratorMoveNext:
                            this.LogIteratorMoveNextVerbose( type, context, message, indentLevel );
                            break;

                        case LogRecordKind.ExecutionPoint:
                            this.LogExecutionPointVerbose( type, context, message, indentLevel );
                            break;
                    }

                    // After the outer switch the method returns without telling the caller whether
                    // an event was written.
                    break;
            }
        }
#pragma warning restore 642
    }
    // ReSharper restore UseStringInterpolation
    // ReSharper restore IdentifierTypo
}

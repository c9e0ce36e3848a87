/*
 * Writes records and opens activities at the one level this object was created with. Each entry
 * point gets the context-local logger for that level from the source's logger, returns early when
 * the level is disabled, and otherwise builds a record through a record builder that it completes
 * and disposes. Any exception raised inside the library goes to the logger's OnInternalException,
 * and the member then returns false or a default value. The public NoInlining overloads capture
 * caller info one frame up, while the overloads that take a CallerInfo pass it through unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// A <see cref="LogSource"/> at a given level: writes messages and opens activities. Get it from the properties of
    /// <see cref="LogSource"/>. Failures inside the logging library go to the logger's exception handler, never to
    /// the caller.
    /// </summary>
    public sealed class LogLevelSource
    {
        internal LogLevelSource( LogSource source, LogLevel level )
        {
            this.Source = source;
            this.Level = level;
        }

        public LogSource Source { get; }

        public LogLevel Level { get; }

        /// <summary>
        /// Gets whether the records of this level are written in the current context.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                var logger = this.Source.Logger;

                try
                {
                    // LogLevel.None is never enabled, and the short-circuit means the
                    // context-local logger is not asked about it.
                    return this.Level != LogLevel.None && logger.GetContextLocalLogger( this.Level ).Instance.IsEnabled( this.Level );
                }
                catch ( Exception e )
                {
                    logger.OnInternalException( e );
                    return false;
                }
            }
        }

        /// <summary>
        /// Gets the current object if its level is enabled, otherwise <c>null</c> (to write with <c>?.</c>).
        /// </summary>
        public LogLevelSource EnabledOrNull => this.IsEnabled ? this : null;

        /// <summary>
        /// Writes a message (see <see cref="FormattedMessageBuilder"/> and <see cref="SemanticMessageBuilder"/>).
        /// </summary>
        [MethodImpl( MethodImplOptions.NoInlining )]
        public void Write<TMessage>( in TMessage message, Exception exception = null )
            where TMessage : IMessage
        {
            // The method is NoInlining, so it keeps its own stack frame and GetDynamic(1) skips it
            // to describe the code that called Write.
            var callerInfo = CallerInfo.GetDynamic( 1 );
            var options = default(WriteMessageOptions);
            this.WriteImpl( message, exception, in options, ref callerInfo );
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        public void Write<TMessage>( ref TMessage message )
            where TMessage : IMessage
        {
            var callerInfo = CallerInfo.GetDynamic( 1 );
            var options = default(WriteMessageOptions);
            // This overload has no exception parameter, so null is passed on.
            this.WriteImpl( message, null, in options, ref callerInfo );
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        public void Write<TMessage>( ref TMessage message, ref WriteMessageOptions options )
            where TMessage : IMessage
        {
            var callerInfo = CallerInfo.GetDynamic( 1 );
            this.WriteImpl( message, null, in options, ref callerInfo );
        }

        public void Write<TMessage>( in TMessage message, Exception exception, in WriteMessageOptions options, ref CallerInfo callerInfo )
            where TMessage : IMessage
            => this.WriteImpl( message, exception, in options, ref callerInfo );

        /// <summary>
        /// Every Write overload ends up here, so the enabled check and the exception handling are
        /// written only once.
        /// </summary>
        private void WriteImpl<TMessage>( in TMessage message, Exception exception, in WriteMessageOptions options, ref CallerInfo callerInfo )
            where TMessage : IMessage
        {
            var logger = this.Source.Logger;

            try
            {
                var contextLocalLogger = logger.GetContextLocalLogger( this.Level ).Instance;

                // Returning here means the message is never written to a builder, so a disabled
                // level costs no formatting.
                if ( this.Level == LogLevel.None || !contextLocalLogger.IsEnabled( this.Level ) )
                {
                    return;
                }

                // The using block disposes the builder even if message.Write throws. Complete is
                // called only after the message and exception have been set.
                using ( var builder = contextLocalLogger.GetRecordBuilder(
                           new CustomLogRecordOptions( this.Level, LogRecordKind.CustomRecord, CustomLogRecordAttributes.WriteMessage, options.Data ),
                           ref callerInfo ) )
                {
                    message.Write( builder, CustomLogRecordItem.Message );

                    if ( exception != null )
                    {
                        builder.SetException( exception );
                    }

                    builder.Complete();
                }
            }
            catch ( Exception e )
            {
                // The exception is reported to the logger and not rethrown, so a faulty message or
                // backend never breaks the caller.
                logger.OnInternalException( e );
            }
        }

        /// <summary>
        /// Opens an activity described by a message. Close it with <see cref="LogActivity{TMessage}.SetSuccess"/>,
        /// <see cref="LogActivity{TMessage}.SetResult{TResult}"/>, <see cref="LogActivity{TMessage}.SetException"/>
        /// or <see cref="LogActivity{TMessage}.SetOutcome{TOutcome}"/>; disposing it closes it too.
        /// </summary>
        [MethodImpl( MethodImplOptions.NoInlining )]
        public LogActivity<TMessage> OpenActivity<TMessage>( in TMessage message )
            where TMessage : IMessage
        {
            var callerInfo = CallerInfo.GetDynamic( 1 );
            return this.OpenActivityImpl( message, default, ref callerInfo );
        }

        [MethodImpl( MethodImplOptions.NoInlining )]
        public LogActivity<TMessage> OpenActivity<TMessage>( in TMessage message, in OpenActivityOptions options )
            where TMessage : IMessage
        {
            var callerInfo = CallerInfo.GetDynamic( 1 );
            return this.OpenActivityImpl( message, options, ref callerInfo );
        }

        public LogActivity<TMessage> OpenActivity<TMessage>( in TMessage message, in OpenActivityOptions options, ref CallerInfo callerInfo )
            where TMessage : IMessage
            => this.OpenActivityImpl( message, options, ref callerInfo );

        /// <summary>
        /// Options arrive by value, so the changes below to Level, IsHidden and IsAsync affect only
        /// this copy and never the caller's options.
        /// </summary>
        private LogActivity<TMessage> OpenActivityImpl<TMessage>( in TMessage message, OpenActivityOptions options, ref CallerInfo callerInfo )
            where TMessage : IMessage
        {
            var logger = this.Source.Logger;

            try
            {
                var contextLocalLogger = logger.GetContextLocalLogger( this.Level ).Instance;
                var isEnabled = this.Level != LogLevel.None && contextLocalLogger.IsEnabled( this.Level );

                options.Level = this.Level;
                ( contextLocalLogger as ITransactionAwareContextLocalLogger )?.ApplyTransactionRequirements( ref options );

                // The default LogActivity has a null Context, so IsOpen is false and every Set*
                // call, Suspend, Resume and Dispose on it does nothing.
                if ( !isEnabled && options.Data.IsEmpty && !options.TransactionRequirement.RequiresTransaction )
                {
                    // Nothing to write and no context to open.
                    return default;
                }

                // The context is still opened when it carries data or needs a transaction, but it
                // is hidden when the level is disabled. Example: Debug is disabled and
                // options.Data is non-empty, so the context opens with IsHidden true, no entry
                // record is written, and closing only disposes the context.
                options.IsHidden |= !isEnabled;

                if ( ( callerInfo.Attributes & CallerAttributes.IsAsync ) != 0 )
                {
                    options.IsAsync = true;
                }

                // The context is opened before the entry record so that the record can be written
                // inside that context.
                var context = contextLocalLogger.OpenActivity( in options, ref callerInfo );

                if ( isEnabled )
                {
                    // The entry record only carries the activity description; the closing record
                    // adds the outcome.
                    using ( var builder = contextLocalLogger.GetRecordBuilder(
                               new CustomLogRecordOptions( this.Level, LogRecordKind.CustomActivityEntry, CustomLogRecordAttributes.WriteActivityDescription, options.Data ),
                               ref callerInfo,
                               context ) )
                    {
                        message.Write( builder, CustomLogRecordItem.ActivityDescription );
                        builder.Complete();
                    }
                }

                // The activity stores the context's current RecycleId, so a recycled context later
                // reads as closed.
                return new LogActivity<TMessage>( this, contextLocalLogger, context, isEnabled, callerInfo );
            }
            catch ( Exception e )
            {
                logger.OnInternalException( e );
                // On failure the caller gets an activity that is not open, and closing it is a
                // no-op.
                return default;
            }
        }

        public override string ToString() => $"{this.Source}, Level={this.Level}";
    }
}

using System;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Custom.Messages;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// An activity opened with <see cref="LogLevelSource.OpenActivity{TMessage}(in TMessage)"/>, seen through an interface.
    /// </summary>
    public interface ILogActivity : IDisposable
    {
        /// <summary>
        /// Gets the context of the activity, or <c>null</c> if the activity was not opened (its level was disabled).
        /// </summary>
        ILoggingContext Context { get; }

        void SetSuccess();

        void SetResult<TResult>( TResult result );

        void SetException( Exception exception );

        void SetOutcome<TOutcome>( LogLevel level, in TOutcome outcome, Exception exception = null, in CloseActivityOptions options = default )
            where TOutcome : IMessage;

        /// <summary>
        /// Suspends the activity, e.g. before an async method awaits.
        /// </summary>
        void Suspend();

        /// <summary>
        /// Resumes a suspended activity.
        /// </summary>
        void Resume();
    }

    /// <summary>
    /// An activity (a named piece of work with an outcome) opened with
    /// <see cref="LogLevelSource.OpenActivity{TMessage}(in TMessage)"/>. The first call of a <c>Set*</c> method or
    /// <see cref="Dispose"/> writes the closing record; later calls do nothing.
    /// </summary>
    /// <typeparam name="TMessage">The type of the message that describes the activity (written when it opens).</typeparam>
    public readonly struct LogActivity<TMessage> : ILogActivity
        where TMessage : IMessage
    {
        private readonly LogLevelSource levelSource;
        private readonly IContextLocalLogger logger;
        private readonly bool isEnabled;
        private readonly CallerInfo callerInfo;
        private readonly int recycleId;

        internal LogActivity( LogLevelSource levelSource, IContextLocalLogger logger, ILoggingContext context, bool isEnabled, in CallerInfo callerInfo )
        {
            this.levelSource = levelSource;
            this.logger = logger;
            this.Context = context;
            this.isEnabled = isEnabled;
            this.callerInfo = callerInfo;
            this.recycleId = context?.RecycleId ?? 0;
        }

        public ILoggingContext Context { get; }

        /// <summary>
        /// Gets whether the activity is open (not closed yet, and opened at all).
        /// </summary>
        public bool IsOpen => this.Context != null && !this.Context.IsDisposed && this.Context.RecycleId == this.recycleId;

        public void SetSuccess() => this.Close( this.levelSource?.Level ?? LogLevel.None, LogRecordKind.CustomActivitySuccess, default(FormattedMessage), false, null, default );

        public void SetResult<TResult>( TResult result )
            => this.Close( this.levelSource?.Level ?? LogLevel.None, LogRecordKind.CustomActivitySuccess, SemanticMessageBuilder.Semantic( null, "Result", result ), true, null, default );

        public void SetException( Exception exception )
        {
            var level = this.levelSource == null ? LogLevel.None : (LogLevel) Math.Max( (int) this.levelSource.Level, (int) LogLevel.Error );
            this.Close( level, LogRecordKind.CustomActivityException, default(FormattedMessage), false, exception, default );
        }

        public void SetOutcome<TOutcome>( LogLevel level, in TOutcome outcome, Exception exception = null, in CloseActivityOptions options = default )
            where TOutcome : IMessage
        {
            LogRecordKind kind;

            if ( exception != null )
            {
                kind = LogRecordKind.CustomActivityException;
            }
            else if ( level >= LogLevel.Warning )
            {
                kind = LogRecordKind.CustomActivityFailure;
            }
            else
            {
                kind = LogRecordKind.CustomActivitySuccess;
            }

            this.Close( level, kind, outcome, true, exception, options.Data );
        }

        public void Suspend()
        {
            if ( this.IsOpen )
            {
                var info = this.callerInfo;
                this.logger.SuspendActivity( this.Context, ref info );
            }
        }

        public void Resume()
        {
            if ( this.IsOpen )
            {
                var info = this.callerInfo;
                this.logger.ResumeActivity( this.Context, ref info );
            }
        }

        /// <summary>
        /// Closes the activity if no <c>Set*</c> method did, as an activity whose outcome is unknown.
        /// </summary>
        public void Dispose()
            => this.Close( this.levelSource?.Level ?? LogLevel.None, LogRecordKind.CustomActivityExit, default(FormattedMessage), false, null, default );

        private void Close<TOutcome>( LogLevel level, LogRecordKind kind, in TOutcome outcome, bool hasOutcome, Exception exception, in LogEventData data )
            where TOutcome : IMessage
        {
            if ( !this.IsOpen )
            {
                return;
            }

            var context = this.Context;

            try
            {
                if ( this.isEnabled && !context.IsDisposed )
                {
                    var info = this.callerInfo;
                    var attributes = hasOutcome ? CustomLogRecordAttributes.WriteActivityOutcome : CustomLogRecordAttributes.None;

                    // The description of the activity stands in its context; the closing record adds the outcome.
                    using ( var builder = this.logger.GetRecordBuilder( new CustomLogRecordOptions( level, kind, attributes, data ), ref info, context ) )
                    {
                        if ( hasOutcome )
                        {
                            outcome.Write( builder, CustomLogRecordItem.ActivityOutcome );
                        }

                        if ( exception != null )
                        {
                            builder.SetException( exception );
                        }

                        builder.Complete();
                    }
                }
            }
            catch ( Exception e )
            {
                this.levelSource.Source.Logger.OnInternalException( e );
            }
            finally
            {
                if ( !context.IsDisposed )
                {
                    context.Dispose();
                }
            }
        }
    }
}

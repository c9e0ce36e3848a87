using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Custom;
using System;
using System.Globalization;
using System.Threading;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Context of a logging activity executed within another activity (typically a <see cref="SyncLoggingContext"/> or a <see cref="AsyncLoggingContext"/>).
    /// </summary>
    public abstract class SuspendableLoggingContext : LoggingContext
    {
        private ThreadLoggingContext? threadContext;

        internal SuspendableLoggingContext( LoggingBackend backend, LoggingContextKind kind )
            : base( backend, kind )
        {
        }

        /// <summary>
        /// Gets the context of the current thread.
        /// </summary>
        public override ThreadLoggingContext ThreadContext => this.IsSuspended ? this.Backend.GetThreadContext() : this.threadContext!;

        /// <summary>
        /// Gets a value indicating whether this context is suspended.
        /// </summary>
        public bool IsSuspended { get; private set; }
       
        /// <summary>
        /// Resumes this context if it is suspended. Otherwise, does nothing.
        /// </summary>
        public void ResumeConditional()
        {
            if ( this.IsSuspended )
            {
                this.Resume();
            }
        }

        internal void Open( LoggingTypeSource typeSource, ref ThreadLoggingContext? threadContext, in LogEventData data )
        {
            base.Open( typeSource, ref threadContext, data );

            this.Source = typeSource;
            this.IsSuspended = false;
            this.Begin( false, ref threadContext );

            // Thread context must be initialized because indentation rules apply to the entire thread.
            this.IndentLevel = this.ActivationContext.IndentLevel;
        }

        private void Begin( bool resuming, ref ThreadLoggingContext? threadContext )
        {
            this.threadContext = this.Backend.GetThreadContext( ref threadContext );
            this.PushContext( resuming );
        }

        /// <summary>
        /// Resumes this context if it is suspended. Otherwise, does nothing.
        /// </summary>
        public virtual void Resume()
        {
            if ( !this.IsSuspended )
            {
                return;
            }

            ThreadLoggingContext? currentThreadContext = null;
            this.Begin( true, ref currentThreadContext );
            this.IsSuspended = false;
        }

        /// <summary>
        /// Suspends this context.
        /// </summary>
        public virtual void Suspend()
        {
            this.End();
        }

        private void End()
        {
            this.PopThreadContext();
            this.threadContext = null;
            this.IsSuspended = true;
        }

        /// <summary>
        /// Closes the current activity and recycles the current <see cref="LoggingContext"/>.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( !this.IsDisposed )
            {
                if ( this.IsSuspended )
                {
                    throw new LoggingContextMismatchException( string.Format( CultureInfo.InvariantCulture, "Cannot dispose {0} because the context is suspended. The context first needs to be resumed.", this ) );
                }

                this.PopExecutionContextData();

                this.End();
            }

            base.Dispose( disposing );
        }
        

        /// <summary>
        /// Builds the description of the current <see cref="SuspendableLoggingContext"/> (for debugging and logging purposes only).
        /// </summary>
        protected override void ToString( System.Text.StringBuilder stringBuilder )
        {
            base.ToString( stringBuilder );
            stringBuilder.Append( ", IsSuspended=" );
            stringBuilder.Append( this.IsSuspended );
        }
    }
}

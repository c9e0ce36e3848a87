using System;
using PostSharp.Patterns.Diagnostics.Backends;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Base class for synchronous logging contexts that are recycled using a pool.
    /// </summary>
    public abstract class SyncLoggingContext : LoggingContext
    {        /// <summary>
        /// Returns the current <see cref="SyncLoggingContext"/> back to the thread pool. 
        /// </summary>
        protected abstract void ReturnToPool();

        /// <summary>
        /// Initializes an new instance of the <see cref="SyncLoggingContext"/> class.
        /// </summary>
        /// <param name="threadContext">Context of the current thread.</param>
        /// <param name="kind">Kind of the current (sub)class.</param>
        internal SyncLoggingContext( ThreadLoggingContext threadContext, LoggingContextKind kind )
            : base(threadContext.Backend, kind)
        {
            this.ThreadContext = threadContext;
        }

        /// <summary>
        /// Gets the context of the current thread.
        /// </summary>
        public sealed override ThreadLoggingContext ThreadContext { get; }

        
        /// <summary>
        /// Initializes the current <see cref="SyncLoggingContext"/>. The object must be freshly allocated because it can no
        /// longer be recycled.
        /// </summary>
        /// <param name="typeSource">Logging type source for the current context.</param>
        internal void Open( LoggingTypeSource typeSource, ref ThreadLoggingContext? threadLoggingContext, in LogEventData data )
        {
            base.Open( typeSource, ref threadLoggingContext, data );
            this.Recycle();
            this.PushContext( false );
            // Thread context must be initialized because indentation rules apply to the entire thread.
            this.IndentLevel = this.ActivationContext.IndentLevel;
        }

        /// <summary>
        /// Gets a value indicating whether the current context performs asynchronous activities.
        /// </summary>
        /// <value>
        /// Always <c>false</c> for objects of the <see cref="SyncLoggingContext"/> class.
        /// </value>
        public sealed override bool IsAsync => false;

        /// <summary>
        /// Closes the current activity and recycles the current <see cref="SyncLoggingContext"/>.
        /// </summary>
        /// <param name="disposing">Indicates whether the method has been invoked by the <see cref="IDisposable.Dispose"/> method.</param>
        protected override void Dispose( bool disposing )
        {
            if ( !this.IsDisposed )
            {
                if ( !this.IsSharable )
                {
                    this.ReturnToPool();
                }

                this.PopThreadContext();
                this.PopExecutionContextData();
            }

            base.Dispose( disposing );

        }
    }
}

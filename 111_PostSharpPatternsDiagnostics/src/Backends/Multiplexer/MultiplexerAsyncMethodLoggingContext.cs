/*
 * Fans one logged async method call out to one child async context per backend of a
 * MultiplexerBackend. Open stores the call id and member info, and GetOrOpenChildContext later
 * uses them to build a child for a given backend index when that child is first asked for. If
 * building a child fails, the error is reported and a null-backend context takes the slot.
 * Suspend, Resume and Dispose act on this context and on every child opened so far, and report any
 * child's exception without stopping the loop.
 */
using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerAsyncMethodLoggingContext : AsyncMethodLoggingContext, IMultiplexerLoggingContext
    {
        /// <summary>
        /// One slot per backend, in the same order as multiplexerBackend.Backends; a slot stays
        /// null until GetOrOpenChildContext fills it.
        /// </summary>
        private readonly AsyncMethodLoggingContext[] childContexts;
        private readonly MultiplexerBackend multiplexerBackend;
        /// <summary>
        /// Set by Open; GetOrOpenChildContext expects Open to have run so that this holds the
        /// multiplexer's source and thread context.
        /// </summary>
        private LogMemberInfo currentMemberInfo;
        private AsyncCallId currentAsyncCallId;

        public MultiplexerAsyncMethodLoggingContext( MultiplexerBackend multiplexerBackend )
            : base( multiplexerBackend )
        {
            this.multiplexerBackend = multiplexerBackend;
            this.childContexts = new AsyncMethodLoggingContext[multiplexerBackend.Backends.Count];
        }

        public LoggingContext GetOrOpenChildContext( int index )
        {
            if ( this.childContexts[index] == null )
            {
                try
                {
                    // The casts rely on the member info having been opened through the
                    // multiplexer, whose type source and thread context hold one child per backend
                    // at matching indexes.
                    MultiplexerTypeSource multiplexerTypeSource = (MultiplexerTypeSource) this.currentMemberInfo.Source;
                    MultiplexerThreadLoggingContext multiplexerThreadLoggingContext = (MultiplexerThreadLoggingContext) this.currentMemberInfo.ThreadContext;
                    // For index 1, the child member info points at the second backend's type
                    // source and that backend's thread context.
                    LogMemberInfo childMemberInfo = this.currentMemberInfo.WithLoggingSourceLocalState( multiplexerTypeSource.Sources[index], multiplexerThreadLoggingContext.ChildContexts[index] );
                    AsyncMethodLoggingContext childContext = this.multiplexerBackend.Backends[index].CreateAsyncMethodContext2();
                    // The child shares the parent's async call id, so each backend sees the same
                    // call.
                    childContext.Open( this.currentAsyncCallId, ref childMemberInfo );

                    this.childContexts[index] = childContext;
                }
                catch ( Exception ex )
                {
                    // The failure is reported against the backend at this index, and a
                    // null-backend context fills the slot so later calls return it instead of
                    // retrying.
                    LoggingServices.OnInternalException( ex, this.multiplexerBackend.Backends[index] );
                    AsyncMethodLoggingContext childContext = NullLoggingBackend.Instance.CreateAsyncMethodContext2();
                    this.childContexts[index] = childContext;
                }
            }

            return this.childContexts[index];
        }

        /// <summary>
        /// Unlike GetOrOpenChildContext, this never creates a child and returns null for a backend
        /// not yet requested.
        /// </summary>
        public LoggingContext GetOpenChildContextOrNull( int index )
        {
            return this.childContexts[index];
        }

        public override void Open( AsyncCallId asyncCallId, ref LogMemberInfo memberInfo )
        {
            // The base is opened first, then the id and member info are kept for building children
            // later.
            base.Open( asyncCallId, ref memberInfo );
            this.currentAsyncCallId = asyncCallId;
            this.currentMemberInfo = memberInfo;
        }

        protected override void Dispose( bool disposing )
        {
            // Null slots are skipped by the null-conditional call, so only children that were
            // opened get disposed.
            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                AsyncMethodLoggingContext childContext = this.childContexts[i];
                try
                {
                    childContext?.Dispose();
                }
                catch ( Exception ex )
                {
                    // The exception is reported against the failing child's backend, and the loop
                    // goes on to the next child.
                    LoggingServices.OnInternalException( ex, childContext.Backend );
                }
            }
            // The base is disposed only after every child has been handled.
            base.Dispose( disposing );
        }

        public override void Resume()
        {
            base.Resume();

            // The parent resumes first, then each opened child in backend order.
            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                AsyncMethodLoggingContext childContext = this.childContexts[i];
                try
                {
                    childContext?.Resume();
                }
                catch ( Exception ex )
                {
                    LoggingServices.OnInternalException( ex, childContext.Backend );
                }
            }
        }

        public override void Suspend()
        {
            // The parent suspends first, then each opened child in backend order.
            base.Suspend();

            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                AsyncMethodLoggingContext childContext = this.childContexts[i];
                try
                {
                    childContext?.Suspend();
                }
                catch ( Exception ex )
                {
                    LoggingServices.OnInternalException( ex, childContext.Backend );
                }
            }
        }
    }
}

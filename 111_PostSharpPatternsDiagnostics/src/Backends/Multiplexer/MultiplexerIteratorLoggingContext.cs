/*
 * Fans one logged iterator out to one child iterator context per backend of a MultiplexerBackend.
 * Open stores the enumerator and member info, and GetOrOpenChildContext uses them to build and
 * open a backend's child the first time that index is requested. A child that fails to build is
 * reported and replaced by a null-backend iterator context, which is then cached. Suspend, Resume
 * and Dispose reach the parent and every child opened so far, and report each child's exception
 * without stopping the loop.
 */
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using System;
using System.Collections;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerIteratorLoggingContext : IteratorLoggingContext, IMultiplexerLoggingContext
    {
        /// <summary>
        /// Indexed like multiplexerBackend.Backends; null until a child for that backend is first
        /// requested.
        /// </summary>
        private readonly IteratorLoggingContext[] childContexts;
        private readonly MultiplexerBackend multiplexerBackend;
        private IEnumerator currentEnumerator;
        /// <summary>
        /// Set by Open and read by GetOrOpenChildContext, which expects Open to have run first.
        /// </summary>
        private LogMemberInfo currentMemberInfo;

        public MultiplexerIteratorLoggingContext( MultiplexerBackend multiplexerBackend )
            : base( multiplexerBackend )
        {
            int childContextCount = multiplexerBackend.Backends.Count;
            this.multiplexerBackend = multiplexerBackend;
            // It will be created on demande.
            this.childContexts = new IteratorLoggingContext[childContextCount];
        }

        public LoggingContext GetOrOpenChildContext( int index )
        {
            if ( this.childContexts[index] == null )
            {
                try
                {
                    // The member info must come from the multiplexer, whose type source and thread
                    // context carry per-backend children at matching indexes.
                    MultiplexerTypeSource multiplexerTypeSource = (MultiplexerTypeSource) this.currentMemberInfo.Source;
                    MultiplexerThreadLoggingContext multiplexerThreadLoggingContext = (MultiplexerThreadLoggingContext) this.currentMemberInfo.ThreadContext;
                    // For index 0, the child member info is rebound to the first backend's type
                    // source and thread context.
                    LogMemberInfo childMemberInfo = this.currentMemberInfo.WithLoggingSourceLocalState( multiplexerTypeSource.Sources[index], multiplexerThreadLoggingContext.ChildContexts[index] );
                    IteratorLoggingContext childContext = this.multiplexerBackend.Backends[index].CreateIteratorContext2();
                    // Each child iterates over the same enumerator the parent was opened with.
                    childContext.Open( this.currentEnumerator, ref childMemberInfo );

                    this.childContexts[index] = childContext;
                }
                catch ( Exception ex )
                {
                    // After reporting, the null-backend context is cached in the slot, so later
                    // requests return it without a second attempt.
                    LoggingServices.OnInternalException( ex, this.multiplexerBackend.Backends[index] );
                    IteratorLoggingContext childContext = NullLoggingBackend.Instance.CreateIteratorContext2();
                    this.childContexts[index] = childContext;
                }
            }

            return this.childContexts[index];
        }

        /// <summary>
        /// Never creates a child; returns null for an index not yet requested.
        /// </summary>
        public LoggingContext GetOpenChildContextOrNull( int index )
        {
            return this.childContexts[index];
        }

        public override void Open( IEnumerator iterator, ref LogMemberInfo memberInfo )
        {
            // The base opens before the enumerator and member info are kept for later child
            // creation.
            base.Open( iterator, ref memberInfo );
            this.currentEnumerator = iterator;
            this.currentMemberInfo = memberInfo;
        }

        protected override void Dispose( bool disposing )
        {
            // Only children that were created are disposed; null slots are skipped by the
            // null-conditional call.
            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                IteratorLoggingContext childContext = this.childContexts[i];
                try
                {
                    childContext?.Dispose();
                }
                catch ( Exception ex )
                {
                    LoggingServices.OnInternalException( ex, childContext.Backend );
                }
            }

            // The base is disposed after all children.
            base.Dispose( disposing );
        }

        public override void Resume()
        {
            // Resuming goes parent first, then each opened child in backend order.
            base.Resume();

            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                IteratorLoggingContext childContext = this.childContexts[i];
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
            // Suspending goes parent first, then each opened child in backend order.
            base.Suspend();

            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                IteratorLoggingContext childContext = this.childContexts[i];
                try
                {
                    childContext?.Suspend();
                }
                catch ( Exception ex )
                {
                    // The exception is reported against that child's backend, and the loop
                    // continues.
                    LoggingServices.OnInternalException( ex, childContext.Backend );
                }
            }
        }
    }
}

/*
 * Per-thread context for the multiplexer backend, holding one thread context per child backend,
 * obtained when it is constructed. Disposed or failing backends get the null backend's thread
 * context, so no slot is null. Its record builder comes from the multiplexer backend. Both
 * child-context accessors return the stored thread context directly, since thread contexts need no
 * opening step.
 */
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerThreadLoggingContext : ThreadLoggingContext, IMultiplexerLoggingContext
    {
        private readonly ThreadLoggingContext[] childContexts;

        public MultiplexerThreadLoggingContext( MultiplexerBackend multiplexerBackend ) : base(
            multiplexerBackend, multiplexerBackend.CreateRecordBuilder() )
        {
            this.childContexts = new ThreadLoggingContext[multiplexerBackend.Backends.Count];

            for ( int i = 0; i < multiplexerBackend.Backends.Count; i++ )
            {
                try
                {
                    var backend = multiplexerBackend.Backends[i];
                    if ( !backend.IsDisposed )
                    {
                        // Taken once here and reused by the multiplexer's method and activity
                        // contexts through ChildContexts.
                        ThreadLoggingContext childContext = backend.GetThreadContext();

                        this.childContexts[i] = childContext;
                    }
                    else
                    {
                        this.childContexts[i] = NullLoggingBackend.Instance.GetThreadContext();
                    }
                }
                catch ( ObjectDisposedException )
                {
                    this.childContexts[i] = NullLoggingBackend.Instance.GetThreadContext();
                }
                catch ( Exception exception )
                {
                    this.childContexts[i] = NullLoggingBackend.Instance.GetThreadContext();
                    LoggingServices.OnInternalException( exception, multiplexerBackend.Backends[i] );
                }
            }
        }

        protected override void Dispose( bool disposing )
        {
            // Each child thread context is disposed independently; a failure is reported against
            // the child's backend and the loop continues.
            for ( int i = 0; i < this.ChildContexts.Count; i++ )
            {
                var childContext = this.ChildContexts[i];

                try
                {
                    childContext.Dispose();
                }
                catch ( Exception exception )
                {
                    LoggingServices.OnInternalException( exception, this.ChildContexts[i].Backend );
                }
            }

            base.Dispose( disposing );
        }

        public LoggingContext GetOrOpenChildContext( int index ) => this.ChildContexts[index];

        public LoggingContext? GetOpenChildContextOrNull( int index ) => this.ChildContexts[index];

        /// <summary>
        /// Hides the base member with the same name and exposes the array as a read-only list.
        /// </summary>
        public new IReadOnlyList<ThreadLoggingContext> ChildContexts => this.childContexts;
    }
}

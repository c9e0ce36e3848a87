/*
 * Drives a short-lived logging context that fans out to one ephemeral child context per backend of
 * a MultiplexerBackend. Open records the multiplexer type source. GetOrOpenChildContext then
 * either reopens the child already in a slot or creates one from the backend with the matching
 * child thread context, and uses a null-backend context if creation fails. Recycle and Dispose
 * pass down to each child and report each child's exception separately.
 */
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerEphemeralLoggingContext : EphemeralLoggingContext, IMultiplexerLoggingContext
    {
        /// <summary>
        /// The slots survive Recycle, so a child created once is reused and reopened on later uses
        /// of this context.
        /// </summary>
        private readonly EphemeralLoggingContext[] childContexts;
        private readonly MultiplexerThreadLoggingContext multiplexerThreadContext;
        private readonly MultiplexerBackend multiplexerBackend;
        private MultiplexerTypeSource currentTypeSource;

        public MultiplexerEphemeralLoggingContext( MultiplexerBackend multiplexerBackend, MultiplexerThreadLoggingContext threadContext )
            : base( multiplexerBackend, threadContext )
        {
            this.multiplexerBackend = multiplexerBackend;
            this.multiplexerThreadContext = threadContext;
            // It will be created on demande.
            this.childContexts = new EphemeralLoggingContext[multiplexerBackend.Backends.Count];
        }

        public LoggingContext GetOrOpenChildContext( int index )
        {
            EphemeralLoggingContext childContext = this.childContexts[index];

            // Unlike the async and iterator contexts, an existing child is opened again on every
            // call, under the backend's CurrentContext and the type source at the same index.
            if ( childContext != null )
            {
                childContext.Open( this.multiplexerBackend.Backends[index].CurrentContext, currentTypeSource.Sources[index] );
            }
            else
            {
                try
                {
                    // The child uses the backend's thread context at the same index as the
                    // backend.
                    childContext = this.multiplexerBackend.Backends[index].CreateEphemeralContext( this.multiplexerThreadContext.ChildContexts[index] );
                    childContext.Open( this.multiplexerBackend.Backends[index].CurrentContext, this.currentTypeSource.Sources[index] );
                }
                catch ( Exception ex )
                {
                    LoggingServices.OnInternalException( ex, this.multiplexerBackend.Backends[index] );
                    // The failure is reported against that backend, and a null-backend ephemeral
                    // context is used instead.
                    childContext = NullLoggingBackend.Instance.CreateEphemeralContext( NullLoggingBackend.Instance.GetThreadContext() );
                }
            }

            // The slot is written whether the child was reused, newly created or replaced by the
            // null-backend fallback.
            this.childContexts[index] = childContext;

            return childContext;
        }

        /// <summary>
        /// Returns null for a backend whose child has never been requested, without creating one.
        /// </summary>
        public LoggingContext GetOpenChildContextOrNull( int index )
        {
            return this.childContexts[index];
        }

        public override void Open( LoggingContext parent, LoggingTypeSource typeSource )
        {
            // The cast requires a MultiplexerTypeSource, and it happens before base.Open so that
            // GetOrOpenChildContext can index its Sources.
            this.currentTypeSource = (MultiplexerTypeSource) typeSource;
            base.Open( parent, typeSource );
        }

        protected override void Dispose( bool disposing )
        {
            // The guard makes repeated Dispose calls do nothing, and children that are already
            // disposed are skipped.
            if ( !this.IsDisposed )
            {
                foreach ( EphemeralLoggingContext childContext in this.childContexts )
                {
                    if ( childContext != null )
                    {
                        try
                        {
                            if ( !childContext.IsDisposed )
                            {
                                childContext.Dispose();
                            }
                        }
                        catch ( Exception ex )
                        {
                            LoggingServices.OnInternalException( ex, childContext.Backend );
                        }
                    }
                }

                base.Dispose( disposing );
            }
        }

        internal override void Recycle()
        {
            // The parent is recycled first, then each child in backend order.
            base.Recycle();

            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                EphemeralLoggingContext childContext = this.childContexts[i];
                try
                {
                    childContext?.Recycle();
                }
                catch ( Exception ex )
                {
                    LoggingServices.OnInternalException( ex, childContext.Backend );
                    // A child that throws on recycling is replaced by a null-backend context, so
                    // the next reuse does not call into it again.
                    this.childContexts[i] = NullLoggingBackend.Instance.CreateEphemeralContext( NullLoggingBackend.Instance.GetThreadContext() );
                }
            }
        }
    }
}

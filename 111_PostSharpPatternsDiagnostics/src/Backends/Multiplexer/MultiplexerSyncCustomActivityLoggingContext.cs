/*
 * Represents one synchronous custom activity across several child backends, opening each child's
 * activity context only when that child is first asked for. Open stores the multiplexer type
 * source and the open options. GetOrOpenChildContext later creates a child context once per slot
 * and opens it with the child's source and with the transaction requirement bit for that index.
 * Any failure is reported and the slot receives a null-backend context, so callers always get a
 * context back. Open must run before GetOrOpenChildContext, which reads the stored type source.
 */
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using System;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerSyncCustomActivityLoggingContext : SyncCustomActivityLoggingContext,
                                                                        IMultiplexerLoggingContext
    {
        /// <summary>
        /// Separates "created" from "opened": a child context object stays in its slot across
        /// Recycle while its flag goes back to false.
        /// </summary>
        private readonly bool[] isChildContextOpen;

        private readonly SyncCustomActivityLoggingContext[] childContexts;

        private readonly MultiplexerBackend multiplexerBackend;
        private readonly MultiplexerThreadLoggingContext multiplexerThreadContext;

        /// <summary>
        /// Captured by Open and read lazily when a child is opened; null until Open has run.
        /// </summary>
        private MultiplexerTypeSource? currentTypeSource;
        private OpenActivityOptions currentOpenActivityOptions;

        public MultiplexerSyncCustomActivityLoggingContext(
            MultiplexerBackend multiplexerBackend,
            MultiplexerThreadLoggingContext threadContext ) : base( threadContext )
        {
            var backendCount = multiplexerBackend.Backends.Count;
            this.childContexts = new SyncCustomActivityLoggingContext[backendCount ];
            this.isChildContextOpen = new bool[backendCount ];

            this.multiplexerBackend = multiplexerBackend;
            this.multiplexerThreadContext = threadContext;
        }

        /// <summary>
        /// Returns null for a child not yet opened instead of opening it.
        /// </summary>
        public LoggingContext? GetOpenChildContextOrNull( int index )
            => this.isChildContextOpen[index] ? this.childContexts[index] : null;

        /// <summary>
        /// The child context is created only if the slot is empty and is opened only if its flag is
        /// false. Later calls in the same activity return the same instance.
        /// </summary>
        public LoggingContext GetOrOpenChildContext( int index )
        {
            var childContext = this.childContexts[index];
            if ( this.isChildContextOpen[index] )
            {
                return childContext;
            }
            else
            {
                try
                {
                    if ( childContext == null )
                    {
                        childContext = this.childContexts[index] = this.multiplexerBackend.Backends[index]
                                                                       .CreateSyncCustomActivityContext2(
                                                                           this.multiplexerThreadContext.ChildContexts[
                                                                               index] );
                    }

                    var childTypeSource = this.currentTypeSource!.Sources[index];
                    var options = this.currentOpenActivityOptions;
                    // Bit index of the requirement state decides whether this child requires a
                    // transaction. With State 0b101, index 2 gives true and index 1 gives false.
                    options.TransactionRequirement =
                        this.currentOpenActivityOptions.TransactionRequirement.WithRequiresTransaction(
                            (this.currentOpenActivityOptions.TransactionRequirement.State & (1 << index)) != 0 );

                    childContext.Open( childTypeSource!, in options );
                }
                catch ( Exception exception )
                {
                    LoggingServices.OnInternalException( exception, this.multiplexerBackend.Backends[index] );
                    // On failure the slot is replaced below by a null-backend context and marked
                    // open, so later calls return it without retrying the failing backend.
                    childContext = NullLoggingBackend.Instance.CreateSyncCustomActivityContext2(
                        NullLoggingBackend.Instance.GetThreadContext() );
                }

                this.childContexts[index] = childContext;
                this.isChildContextOpen[index] = true;
            }

            return childContext;
        }

        public override void Open( LoggingTypeSource typeSource, in OpenActivityOptions options )
        {
            base.Open( typeSource, in options );
            this.currentTypeSource = (MultiplexerTypeSource) typeSource;
            this.currentOpenActivityOptions = options;
        }

        protected override void Dispose( bool disposing )
        {
            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                var child = this.childContexts[i];

                try
                {
                    if ( child != null )
                    {
                        child.Dispose();
                    }

                    // Clears the open flag after disposing, so the next use opens the child again.
                    this.isChildContextOpen[i] = false;
                }
                catch ( Exception exception )
                {
                    LoggingServices.OnInternalException( exception, child.Backend );
                }
            }

            base.Dispose( disposing );
        }

        /// <summary>
        /// The base is recycled first, then each child. A child whose Recycle throws is replaced by
        /// a null-backend context.
        /// </summary>
        internal override void Recycle()
        {
            base.Recycle();

            for ( int i = 0; i < this.childContexts.Length; i++ )
            {
                var child = this.childContexts[i];

                try
                {
                    if ( child != null )
                    {
                        child.Recycle();
                    }

                    this.isChildContextOpen[i] = false;
                }
                catch ( Exception exception )
                {
                    LoggingServices.OnInternalException( exception, child.Backend );
                    this.childContexts[i] = NullLoggingBackend.Instance.CreateSyncCustomActivityContext2(
                        NullLoggingBackend.Instance.GetThreadContext() );
                }
            }
        }
    }
}

// The async counterpart of 111's MultiplexerSyncCustomActivityLoggingContext, which the multiplexer backend creates
// and no part holds.
using System;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerAsyncCustomActivityLoggingContext : AsyncCustomActivityLoggingContext, IMultiplexerLoggingContext
    {
        private readonly AsyncCustomActivityLoggingContext[] childContexts;
        private readonly bool[] isChildContextOpen;
        private readonly MultiplexerBackend multiplexerBackend;
        /// <summary>
        /// Captured by Open so that GetOrOpenChildContext can open a child on first use, perhaps
        /// long after Open has returned.
        /// </summary>
        private MultiplexerTypeSource currentTypeSource;
        private OpenActivityOptions currentOpenActivityOptions;

        public MultiplexerAsyncCustomActivityLoggingContext( MultiplexerBackend multiplexerBackend )
            : base( multiplexerBackend )
        {
            this.multiplexerBackend = multiplexerBackend;
            this.childContexts = new AsyncCustomActivityLoggingContext[multiplexerBackend.Backends.Count];
            this.isChildContextOpen = new bool[multiplexerBackend.Backends.Count];
        }

        /// <summary>
        /// Unlike GetOrOpenChildContext, this never creates a child; a backend that has not been
        /// reached yet yields null.
        /// </summary>
        public LoggingContext GetOpenChildContextOrNull( int index )
            => this.isChildContextOpen[index] ? this.childContexts[index] : null;

        /// <summary>
        /// Opens a child lazily, the first time the backend at index is asked for, using the type
        /// source and options captured by Open; later calls return the same instance.
        /// </summary>
        public LoggingContext GetOrOpenChildContext( int index )
        {
            if ( this.isChildContextOpen[index] )
            {
                return this.childContexts[index];
            }

            AsyncCustomActivityLoggingContext childContext;

            try
            {
                childContext = this.multiplexerBackend.Backends[index].CreateAsyncCustomActivityContext2();

                var options = this.currentOpenActivityOptions;
                // Each bit of State belongs to one child backend, so a child requires a
                // transaction only when its own bit is set. For example, State 5 (binary 101)
                // gives true for index 0 and 2 and false for index 1.
                options.TransactionRequirement = this.currentOpenActivityOptions.TransactionRequirement.WithRequiresTransaction(
                    ( this.currentOpenActivityOptions.TransactionRequirement.State & ( 1 << index ) ) != 0 );

                childContext.Open( this.currentTypeSource.Sources[index], in options );
            }
            catch ( Exception exception )
            {
                LoggingServices.OnInternalException( exception, this.multiplexerBackend.Backends[index] );
                childContext = NullLoggingBackend.Instance.CreateAsyncCustomActivityContext2();
            }

            this.childContexts[index] = childContext;
            this.isChildContextOpen[index] = true;

            return childContext;
        }

        public override void Open( LoggingTypeSource typeSource, in OpenActivityOptions options )
        {
            base.Open( typeSource, in options );
            // The cast fails unless the multiplexer's own type source is passed. That type source
            // carries one child source per backend, indexed like childContexts.
            this.currentTypeSource = (MultiplexerTypeSource) typeSource;
            this.currentOpenActivityOptions = options;
        }

        public override void Resume()
        {
            base.Resume();

            // Only children that were actually opened are resumed. An exception from one child is
            // reported and does not stop the others.
            for ( var i = 0; i < this.childContexts.Length; i++ )
            {
                if ( this.isChildContextOpen[i] )
                {
                    var child = this.childContexts[i];

                    try
                    {
                        child.Resume();
                    }
                    catch ( Exception exception )
                    {
                        LoggingServices.OnInternalException( exception, child.Backend );
                    }
                }
            }
        }

        public override void Suspend()
        {
            base.Suspend();

            // Suspends in the same way as Resume, one opened child at a time, with each failure
            // isolated.
            for ( var i = 0; i < this.childContexts.Length; i++ )
            {
                if ( this.isChildContextOpen[i] )
                {
                    var child = this.childContexts[i];

                    try
                    {
                        child.Suspend();
                    }
                    catch ( Exception exception )
                    {
                        LoggingServices.OnInternalException( exception, child.Backend );
                    }
                }
            }
        }

        protected override void Dispose( bool disposing )
        {
            // Children are disposed before the base context. Their slots are then cleared, so a
            // repeated Dispose finds no open child to dispose twice.
            for ( var i = 0; i < this.childContexts.Length; i++ )
            {
                if ( this.isChildContextOpen[i] )
                {
                    var child = this.childContexts[i];

                    try
                    {
                        child.Dispose();
                    }
                    catch ( Exception exception )
                    {
                        LoggingServices.OnInternalException( exception, child.Backend );
                    }

                    this.isChildContextOpen[i] = false;
                    this.childContexts[i] = null;
                }
            }

            base.Dispose( disposing );
        }
    }
}

/*
 * Combines a fixed list of child backends into one logging backend: every multiplexer context,
 * source and verbosity object it creates holds one child per backend at the same index as
 * Backends. The list is copied at construction, and the multiplexer subscribes to each child's
 * ContextLocalConfigurationChanged event. When any child raises it, the multiplexer rebuilds an
 * array of per-child verbosities and switches to a combined configuration cached by array
 * contents. Type sources come from the verbosity configuration, and the backend's own type-source
 * factory methods throw. Disposing disposes each child backend before the base.
 */
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Transactions;
using PostSharp.Patterns.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    /// <summary>
    /// A <see cref="LoggingBackend"/> that redirects writes to one or multiple other
    /// logging backends.
    /// </summary>
    /// <remarks>
    /// The levels are given by the underlying backends, which
    /// cannot be set directly in <see cref="MultiplexerBackend"/>.
    /// </remarks>
    public sealed class MultiplexerBackend : LoggingBackend
    {
        /// <summary>
        /// The order of this list defines the index used by every child array in the multiplexer
        /// contexts and sources.
        /// </summary>
        public IReadOnlyList<LoggingBackend> Backends { get; }

        /// <summary>
        /// Returned by GetBackendOptions; the options class adds no settings of its own.
        /// </summary>
        readonly MultiplexerLoggingOptions options = new MultiplexerLoggingOptions();

        /// <summary>
        /// Keys are compared by contents through VerbosityComparer, so the same combination of
        /// child verbosities always maps to one configuration instance.
        /// </summary>
        private readonly ConcurrentDictionary<LoggingVerbosityConfiguration[], LoggingContextLocalConfiguration> cachedConfigurations =
            new ConcurrentDictionary<LoggingVerbosityConfiguration[], LoggingContextLocalConfiguration>( new VerbosityComparer() );

        public MultiplexerBackend( params LoggingBackend[] backends )
        {
            // A null argument gives an empty list, so the multiplexer has no children and every
            // child array it builds has length zero.
            if ( backends == null )
            {
                this.Backends = ArrayHelper.Empty<LoggingBackend>();
            }
            else
            {
                // The array is cloned so that later changes to the caller's array do not alter
                // Backends.
                this.Backends = (LoggingBackend[]) backends.Clone();
            }

            foreach ( LoggingBackend backend in this.Backends )
            {
                // A change in any child's context-local configuration triggers a recomputation of
                // the combined configuration.
                backend.ContextLocalConfigurationChanged += this.OnContextLocalConfigurationChanged;
            }

        }

        /// <summary>
        /// Example: with three backends where the second raises the event with a null NewValue,
        /// entry 1 becomes its DefaultVerbosity, and entries 0 and 2 take each backend's current
        /// verbosity.
        /// </summary>
        private void OnContextLocalConfigurationChanged( (LoggingBackend Backend, LoggingContextLocalConfiguration? OldValue, LoggingContextLocalConfiguration? NewValue) args )
        {
            MultiplexerLoggingVerbosityConfiguration verbosity = (MultiplexerLoggingVerbosityConfiguration) this.CurrentContextLocalConfiguration.Verbosity;
            LoggingVerbosityConfiguration[] backendsVerbosities = new LoggingVerbosityConfiguration[this.Backends.Count];

            for ( int i = 0; i < backendsVerbosities.Length; i++ )
            {
                if ( ReferenceEquals( this.Backends[i], args.Backend ) )
                {
                    // The changed backend is found by reference. Its value comes from the event
                    // arguments and falls back to its default when the new configuration is null.
                    backendsVerbosities[i] = args.NewValue?.Verbosity ?? this.Backends[i].DefaultVerbosity;
                }
                else
                {
                    backendsVerbosities[i] = this.Backends[i].CurrentContextLocalConfiguration.Verbosity;
                }
            }

            // GetOrAdd may run the factory more than once when several threads race, but the
            // dictionary stores and returns a single value per key.
            var newConfiguration = this.cachedConfigurations.GetOrAdd( backendsVerbosities, v =>
            {
                var newVerbosity = new MultiplexerLoggingVerbosityConfiguration( this, v );
                var newContextLocalConfiguration = new LoggingContextLocalConfiguration( newVerbosity );
                return newContextLocalConfiguration;
            } );

            this.SetCurrentContextLocalConfiguration( newConfiguration );
        }

        /// <summary>
        /// Gives structural equality for verbosity arrays, so separately built arrays with equal
        /// entries hit the same cache entry.
        /// </summary>
        class VerbosityComparer : IEqualityComparer<LoggingVerbosityConfiguration[]>
        {
            public bool Equals( LoggingVerbosityConfiguration[] x, LoggingVerbosityConfiguration[] y )
            {
                // Arrays are equal when they have the same length and each pair of entries is
                // equal by default equality.
                return x.SequenceEqual( y );
            }

            public int GetHashCode( LoggingVerbosityConfiguration[] obj )
            {
                // The unchecked block lets the multiply-style shifts wrap on overflow rather than
                // throw in a checked build.
                unchecked
                {
                    // The hash starts at the length, and for each entry it becomes hash*33 XOR the
                    // entry's hash; one entry with hash 7 gives (1<<5)+1 = 33, then 33 ^ 7 = 38.
                    var hash = obj.Length;
                    for ( int i = 0; i < obj.Length; i++ )
                        hash = ((hash << 5) + hash) ^ obj[i].GetHashCode();

                    return hash;
                }
            }
        }

        protected override LoggingTypeSource CreateTypeSource(LoggingNamespaceSource parent, Type type)
        {
            // Multiplexer type sources are built by
            // MultiplexerLoggingVerbosityConfiguration.CreateTypeSource; this override throws
            // NotSupportedException.
            throw new NotSupportedException();
        }

        protected override LoggingTypeSource CreateTypeSourceBySourceName(LoggingNamespaceSource parent, string sourceName)
        {
            throw new NotSupportedException();
        }

        public override LogRecordBuilder CreateRecordBuilder()
        {
            return new MultiplexerRecordBuilder( this );
        }

        protected override LoggingBackendOptions GetBackendOptions()
        {
            return this.options;
        }

        protected override void Dispose( bool disposing )
        {
            foreach ( LoggingBackend backend in Backends )
            {
                // The child backends are disposed in list order before the multiplexer itself.
                backend.Dispose();
            }

            base.Dispose( disposing );
        }

        protected override ThreadLoggingContext CreateThreadContext()
        {
            return new MultiplexerThreadLoggingContext( this );
        }

        protected internal override EphemeralLoggingContext CreateEphemeralContext( ThreadLoggingContext threadContext )
        {
            // The cast expects a thread context produced by CreateThreadContext on this backend.
            return new MultiplexerEphemeralLoggingContext( this, (MultiplexerThreadLoggingContext) threadContext );
        }

        protected override AsyncMethodLoggingContext CreateAsyncMethodContext()
        {
            return new MultiplexerAsyncMethodLoggingContext( this );
        }

        protected override IteratorLoggingContext CreateIteratorContext()
        {
            return new MultiplexerIteratorLoggingContext( this );
        }

        protected override SyncMethodLoggingContext CreateSyncMethodContext( ThreadLoggingContext threadContext )
        {
            return new MultiplexerSyncMethodLoggingContext( this, (MultiplexerThreadLoggingContext) threadContext );
        }

        protected override SyncCustomActivityLoggingContext CreateSyncCustomActivityContext( ThreadLoggingContext threadContext )
        {
            return new MultiplexerSyncCustomActivityLoggingContext( this, (MultiplexerThreadLoggingContext) threadContext );
        }

        protected override AsyncCustomActivityLoggingContext CreateAsyncCustomActivityContext()
        {
            return new MultiplexerAsyncCustomActivityLoggingContext( this );
        }

        internal override LoggingNamespaceSource CreateRootNamespaceSource( LoggingVerbosityConfiguration verbosity, string role )
        {
            return new MultiplexerNamespaceSource( this, verbosity, role );
        }

        public override LoggingTransaction CreateTransaction( LoggingTypeSource? source, in TransactionProperties properties, ITransactionPolicy? policy ) =>
            new MultiplexerTransaction( (MultiplexerTypeSource) source!, properties, policy );


        internal override bool TryOpenTransaction( LoggingTypeSource typeSource, in OpenActivityOptions options, out LoggingTransaction? transaction )
        {
            // Returns false when no transaction is created or TryOpen rejects the requested
            // requirement; the out value keeps whatever CreateTransaction returned.
            var transactionProperties = new TransactionProperties( options );
            transaction = this.CreateTransaction( typeSource, transactionProperties, null );

            if ( transaction == null || !transaction.TryOpen( options.TransactionRequirement ) )
            {
                return false;
            }

            return true;
        }

        public override LoggingVerbosityConfiguration CreateVerbosityConfiguration()
        {
            // The default verbosity combines each child's default in backend order, so two
            // children give a two-entry array.
            var backendVerbosity = this.Backends.Select( b => b.DefaultVerbosity ).ToArray();
            return new MultiplexerLoggingVerbosityConfiguration( this, backendVerbosity );
        }
    }
}

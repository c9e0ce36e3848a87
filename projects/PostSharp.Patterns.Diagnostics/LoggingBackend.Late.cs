// The members of the backend base class that the main-line contexts, verbosity configuration, transactions and
// multiplexer (022, 111) use, beside 034's LoggingBackend (partial).
using System;
using System.Threading;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Transactions;

namespace PostSharp.Patterns.Diagnostics
{
    public abstract partial class LoggingBackend
    {
        private LoggingExecutionContextData emptyExecutionContextData;

        /// <summary>
        /// Occurs when the context-local configuration of the current execution context changes (e.g. a transaction
        /// puts its verbosity in force). The multiplexer follows the configurations of its child backends this way.
        /// </summary>
        internal event Action<(LoggingBackend Backend, LoggingContextLocalConfiguration OldValue, LoggingContextLocalConfiguration NewValue)> ContextLocalConfigurationChanged;

        private void OnExecutionContextDataSet( LoggingExecutionContextData oldValue, LoggingExecutionContextData newValue )
        {
            var oldConfiguration = oldValue?.CurrentVerbosityConfiguration;
            var newConfiguration = newValue?.CurrentVerbosityConfiguration;

            if ( !ReferenceEquals( oldConfiguration, newConfiguration ) )
            {
                this.ContextLocalConfigurationChanged?.Invoke( (this, oldConfiguration, newConfiguration) );
            }
        }

        /// <summary>
        /// Puts a context-local configuration in force in the current execution context.
        /// </summary>
        private protected void SetCurrentContextLocalConfiguration( LoggingContextLocalConfiguration configuration )
        {
            configuration.Freeze();
            this.GetThreadContext().CurrentContextConfiguration = configuration;
        }

        // Give the multiplexer access to the context factories of its child backends.
        internal AsyncMethodLoggingContext CreateAsyncMethodContext2() => this.CreateAsyncMethodContext();

        internal IteratorLoggingContext CreateIteratorContext2() => this.CreateIteratorContext();

        internal SyncMethodLoggingContext CreateSyncMethodContext2( ThreadLoggingContext threadContext ) => this.CreateSyncMethodContext( threadContext );

        internal SyncCustomActivityLoggingContext CreateSyncCustomActivityContext2( ThreadLoggingContext threadContext ) => this.CreateSyncCustomActivityContext( threadContext );

        internal AsyncCustomActivityLoggingContext CreateAsyncCustomActivityContext2() => this.CreateAsyncCustomActivityContext();

        /// <summary>
        /// Gets the execution-context data of a context where nothing has been opened.
        /// </summary>
        internal LoggingExecutionContextData GetEmptyExecutionContextData()
            => LazyInitializer.EnsureInitialized( ref this.emptyExecutionContextData, () => new LoggingExecutionContextData() );

        /// <summary>
        /// Creates the root source of a role in a verbosity configuration.
        /// </summary>
        internal virtual LoggingNamespaceSource CreateRootNamespaceSource( LoggingVerbosityConfiguration verbosity, string role )
            => new LoggingNamespaceSource( this, role ) { VerbosityManager = verbosity };

        internal LoggingTypeSource CreateTypeSourceInternal( LoggingNamespaceSource parent, string sourceName )
            => this.CreateTypeSourceBySourceName( parent, sourceName );

        /// <summary>
        /// Creates the source of a name (records written through the manual logging API with a source name). The
        /// default implementation makes the source of a type unknown to the backend, under that name.
        /// </summary>
        protected virtual LoggingTypeSource CreateTypeSourceBySourceName( LoggingNamespaceSource parent, string sourceName )
            => throw new NotSupportedException( $"The backend {this.GetType().Name} does not create sources from a name." );

        /// <summary>
        /// Gets or sets the policies that decide which activities open a transaction, or <c>null</c>.
        /// </summary>
        public ITransactionPolicySelector TransactionPolicySelector { get; set; }

        /// <summary>
        /// Creates a transaction.
        /// </summary>
        public virtual LoggingTransaction CreateTransaction( LoggingTypeSource source, in TransactionProperties properties, ITransactionPolicy policy )
            => new LoggingTransaction( source, properties, policy );

        /// <summary>
        /// Opens the transaction of an activity, if a policy selects it.
        /// </summary>
        internal virtual bool TryOpenTransaction( LoggingTypeSource typeSource, in OpenActivityOptions options, out LoggingTransaction transaction )
        {
            var properties = new TransactionProperties( in options );
            var policy = this.TransactionPolicySelector?.GetPolicy( in properties );

            if ( policy == null )
            {
                transaction = null;
                return false;
            }

            transaction = this.CreateTransaction( typeSource, in properties, policy );

            if ( !transaction.TryOpen( options.TransactionRequirement ) )
            {
                transaction.Dispose();
                transaction = null;
                return false;
            }

            return true;
        }
    }
}

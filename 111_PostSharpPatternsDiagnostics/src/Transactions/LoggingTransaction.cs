using PostSharp.Aspects;
using PostSharp.Patterns.Diagnostics.Transactions;
using System;
using System.Threading;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    /// <summary>
    /// Represents a transaction that is handled by the backend.
    /// </summary>
    public class LoggingTransaction : IDisposable
    {
        /// <summary>
        /// Holds the number of errors occurred during the transaction.
        /// </summary>
        int errorCount;
        /// <summary>
        /// Holds the number of warnings occurred during the transaction.
        /// </summary>
        int warningCount;
        /// <summary>
        /// Holds the number of criticals occurred during the transaction.
        /// </summary>
        int criticalCount;

        private LoggingContextLocalConfigurationScope verbosityScopeToken;

        double startTimestamp;
        /// <summary>
        /// Initializes a new <see cref="LoggingTransaction"/>.
        /// </summary>
        /// <param name="source">Into which the transaction is open. </param>
        /// <param name="properties">The transaction properties.</param>
        /// <param name="policy">The transaction policy.</param>
        protected internal LoggingTransaction(LoggingTypeSource source, in TransactionProperties properties, ITransactionPolicy policy)
        {
            this.Source = source;
            this.Properties = properties;
            this.Policy = policy;

            if (policy?.Verbosity != null && source != null && (object) source.Backend != (object) policy.Verbosity.Backend)
            {
                // The policy verbosity must have been created for the same backend.
                throw new InvalidOperationException("The policy Verbosity instance has been created for a different LoggingBackend instance.");
            }
        }

        /// <summary>
        /// Gets information about the <see cref="LoggingTransaction"/>.
        /// </summary>
        public LoggingContextLocalConfiguration Configuration => verbosityScopeToken.Configuration;

        /// <summary>
        /// Opens the transaction.
        /// </summary>
        public virtual bool TryOpen(TransactionRequirement openTransactionResult)
        {
            this.startTimestamp = LoggingServices.CurrentTimestamp;

            if (Policy != null)
            {
                this.verbosityScopeToken = this.Source.Backend.WithVerbosityConfiguration(Policy.Verbosity);
            }

            IsSampled = openTransactionResult.IsSampled;

            return true;
        }

        /// <summary>
        /// Gets a value indicating whether the current transaction is sampled.
        /// </summary>
        public bool IsSampled { get; private set; }

        /// <summary>
        /// Gets the source into which the transaction is open.
        /// </summary>
        public LoggingTypeSource Source { get; }

        /// <summary>
        /// Gets a structure containing properties of the current transaction.
        /// </summary>
        public TransactionProperties Properties { get; private set; }

        /// <summary>
        /// Gets the number of critical that occurred during the transaction.
        /// </summary>
        public int CriticalCount => this.criticalCount;

        /// <summary>
        /// Gets the number of errors occurred during the transaction.
        /// </summary>
        public int ErrorCount => this.errorCount + this.criticalCount;

        /// <summary>
        /// Gets the number of warnings occurred during the transaction.
        /// </summary>
        public int WarningCount => this.warningCount;

        /// <summary>
        /// Gets the execution time of the transaction.
        /// </summary>
        public double ExecutionTime => (double)(LoggingServices.CurrentTimestamp - this.startTimestamp);

        /// <summary>
        /// Gets the policy of the transaction.
        /// </summary>
        public ITransactionPolicy Policy { get; }

        /// <summary>
        /// Increments the error count on this instance.
        /// </summary>
        internal void IncrementErrorCount() => Interlocked.Increment(ref this.errorCount);

        /// <summary>
        /// Increments the critical count on this instance.
        /// </summary>
        internal void IncrementCriticalCount() => Interlocked.Increment(ref this.criticalCount);

        /// <summary>
        /// Increments the warning count on this instance.
        /// </summary>
        internal void IncrementWarningCount() => Interlocked.Increment(ref this.warningCount);

        /// <summary>
        /// Closes the transaction.
        /// </summary>
        public virtual void Close()
        {
        }

        /// <inheritdoc cref="IDisposable.Dispose()"/>
        protected virtual void Dispose( bool disposing )
        {
            this.verbosityScopeToken.Dispose();
        }

        /// <summary>
        /// Closes the transaction and releases resources.
        /// </summary>
        public void Dispose() => this.Dispose( true );
    }
}

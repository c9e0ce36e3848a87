using System;
using System.Runtime.CompilerServices;
using System.Threading;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Correlation;
using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    /// <summary>
    /// Represents the duration of an activity.
    /// </summary>
    public class LoggingTransaction : IDisposable
    {
        private int errorCount;
        private int warningCount;
        private int criticalCount;
        private LoggingContextLocalConfigurationScope verbosityScopeToken;
        private double startTimestamp;

        /// <summary>
        /// Initializes a new <see cref="LoggingTransaction"/>.
        /// </summary>
        /// <param name="source">Logging source.</param>
        /// <param name="properties">Transaction properties.</param>
        /// <param name="policy">May be <c>null</c>.</param>
        protected internal LoggingTransaction(LoggingTypeSource source, in TransactionProperties properties, ITransactionPolicy policy)
        {
            this.Source = source;
            this.Properties = properties;
            this.Policy = policy;

            if (policy?.Verbosity != null && source != null && !ReferenceEquals(source.Backend, policy.Verbosity.Backend))
            {
                throw new InvalidOperationException($"The policy Verbosity instance has been created for a different {nameof(LoggingBackend)} instance.");
            }
        }

        /// <summary>
        /// Gets the configuration of the transaction.
        /// </summary>
        public LoggingContextLocalConfiguration Configuration => this.verbosityScopeToken.Configuration;

        /// <summary>
        /// Opens the transaction, i.e. activated the verbosity configuration and
        /// all similar actions.
        /// </summary>
        /// <returns><c>true</c> if the transaction has been successfully opened, <c>false</c> if the configuration
        /// indicates that the transaction should not be instrumented.</returns>
        public virtual bool TryOpen(TransactionRequirement openTransactionResult)
        {
            this.startTimestamp = LoggingServices.CurrentTimestamp;

            if (this.Policy != null )
            {
                this.verbosityScopeToken = this.Source.Backend.WithVerbosityConfiguration(this.Policy.Verbosity);
            }

            this.IsSampled = openTransactionResult.IsSampled;

            return true;
        }

        /// <summary>
        /// Gets a value indicating whether the transaction is sampled.
        /// </summary>
        public bool IsSampled { get; private set; }

        /// <summary>
        /// Gets the logging source of the transaction.
        /// </summary>
        public LoggingTypeSource Source { get; }

        /// <summary>
        /// Gets the properties of the transaction.
        /// </summary>
        public TransactionProperties Properties { get; private set; }

        /// <summary>
        /// Gets the number of critical-severity issues that occurred during the activity.
        /// </summary>
        public int CriticalCount
        {
            get { return this.criticalCount; }
        }

        /// <summary>
        /// Gets the number of error-severity issues that occurred during the activity.
        /// </summary>
        public int ErrorCount
        {
            get { return this.errorCount + this.criticalCount; }
        }

        /// <summary>
        /// Gets the number of warning-severity issues that occurred during the activity.
        /// </summary>
        public int WarningCount
        {
            get { return this.warningCount; }
        }

        /// <summary>
        /// Gets the execution time, in milliseconds.
        /// </summary>
        public double ExecutionTime
        {
            get { return LoggingServices.CurrentTimestamp - this.startTimestamp; }
        }

        /// <summary>
        /// Gets the <see cref="ITransactionPolicy"/> of the transaction, or <c>null</c>.
        /// </summary>
        public ITransactionPolicy Policy { get; }

        internal void IncrementErrorCount()
        {
            Interlocked.Increment(ref this.errorCount);
        }

        internal void IncrementCriticalCount()
        {
            Interlocked.Increment(ref this.criticalCount);
        }

        internal void IncrementWarningCount()
        {
            Interlocked.Increment(ref this.warningCount);
        }

        /// <summary>
        /// When overridden, closes the transaction.
        /// </summary>
        public virtual void Close()
        {
        }

        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.verbosityScopeToken.Dispose();
        }

        /// <summary>
        /// Disposes the current instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }
    }

    /// <summary>
    /// Options subset of <see cref="LogActivity.OpenActivity(Custom.LogEventData,Contexts.LoggingContext,OpenActivityOptions)"/>.
    /// </summary>
    public readonly struct TransactionProperties
    {
        /// <summary>
        /// Message, data and message types.
        /// </summary>
        public LogEventData Data { get; }

        /// <summary>
        /// Kind of the activity.
        /// </summary>
        public LogActivityKind Kind { get; }

        /// <summary>
        /// Log level of the activity.
        /// </summary>
        public LogLevel Level { get; }

        /// <summary>
        /// Options for correlation with external activities.
        /// </summary>
        public IncomingRequestOptions IncomingRequestOptions { get; }

        private TransactionProperties(LogLevel logLevel, LogActivityKind kind, in LogEventData data, in IncomingRequestOptions incomingRequestOptions)
        {
            this.Kind = kind;
            this.Level = logLevel;
            this.Data = data;
            this.IncomingRequestOptions = incomingRequestOptions;
        }

        internal TransactionProperties(in OpenActivityOptions source)
        {
            this.Kind = source.Kind;
            this.Level = source.Level;
            this.Data = source.Data;
            this.IncomingRequestOptions = source.IncomingRequestOptions;
        }
    }
}

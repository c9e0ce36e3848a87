using PostSharp.Patterns.Diagnostics.Correlation;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Transactions;
using System.Linq;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    /// <summary>
    /// Structure of properties of a <see cref="LoggingTransaction"/>.
    /// </summary>
    public readonly struct TransactionProperties
    {
        /// <summary>
        /// Gets the data of the transaction.
        /// </summary>
        public LogEventData Data { get; }

        /// <summary>
        /// Gets the kind of the transaction.
        /// </summary>
        public LogActivityKind Kind { get; }

        /// <summary>
        /// Gets the level of the transaction.
        /// </summary>
        public LogLevel Level { get; }

        /// <summary>
        /// Gets a value specifying options for correlation ids.
        /// </summary>
        public IncomingRequestOptions IncomingRequestOptions { get; }

        private TransactionProperties(LogLevel logLevel, LogActivityKind kind, in LogEventData data, in IncomingRequestOptions incomingRequestOptions)
        {
            this.Kind = kind;
            this.Level = logLevel;
            this.Data = data;
            this.IncomingRequestOptions = incomingRequestOptions;
        }

        /// <summary>
        /// Initializes a new <see cref="TransactionProperties"/> structure from a given <see cref="OpenActivityOptions"/>.
        /// </summary>
        /// <param name="source">The options of the activity.</param>
        internal TransactionProperties(in OpenActivityOptions source)
        {
            Kind= source.Kind;
            Level = source.Level;
            this.Data = source.Data;
            this.IncomingRequestOptions = source.IncomingRequestOptions;
        }
    }
}

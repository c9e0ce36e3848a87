// The objects that the expressions of transaction policies see (027's TransactionPolicy compiles the expressions
// against them); no part holds them.
namespace PostSharp.Patterns.Diagnostics.Transactions.Model
{
    /// <summary>
    /// What the <c>if</c> and <c>sample</c> expressions of a transaction policy see, as <c>t</c>, of an activity being
    /// opened.
    /// </summary>
    /// <typeparam name="T">The type of the data of the activity.</typeparam>
    public sealed class OpenTransactionExpressionModel<T>
    {
        internal OpenTransactionExpressionModel( in TransactionProperties properties, T data )
        {
            this.Kind = properties.Kind;
            this.Level = properties.Level;
            this.Data = data;
        }

        public LogActivityKind Kind { get; }

        public LogLevel Level { get; }

        /// <summary>
        /// Gets the data given to the activity (see <see cref="OpenActivityOptions.Data"/>).
        /// </summary>
        public T Data { get; }
    }

    /// <summary>
    /// What the closing expressions of a transaction policy see, as <c>t</c>, of a transaction being closed.
    /// </summary>
    /// <typeparam name="T">The type of the data of the activity.</typeparam>
    public sealed class CloseTransactionExpressionModel<T>
    {
        private readonly LoggingTransaction transaction;

        internal CloseTransactionExpressionModel( LoggingTransaction transaction, T data )
        {
            this.transaction = transaction;
            this.Data = data;
        }

        public T Data { get; }

        public int ErrorCount => this.transaction.ErrorCount;

        public int WarningCount => this.transaction.WarningCount;

        public int CriticalCount => this.transaction.CriticalCount;

        /// <summary>
        /// Gets the time since the transaction opened, in milliseconds.
        /// </summary>
        public double ExecutionTime => this.transaction.ExecutionTime;

        public bool IsSampled => this.transaction.IsSampled;
    }
}

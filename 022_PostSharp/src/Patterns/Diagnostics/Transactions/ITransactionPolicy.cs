using PostSharp.Collections;
using PostSharp.Constraints;

using System.Runtime.CompilerServices;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    /// <summary>
    /// Allows to define which kind of activities are transactional, and how should they be reported.
    /// </summary>
    public interface ITransactionPolicy
    {
        /// <summary>
        /// Gets the policy name. Can be used for debugging.
        /// </summary>
        string Name { get; }

        

        /// <summary>
        /// Determines the level of detail to be recorded for a given source name. This determines how
        /// much information is recorded. It is a voluntary responsibility of underlying logger
        /// factories <see cref="ILogSource"/> and loggers <see cref="ILoggerFactory2" /> to honor this setting.
        /// </summary>
        LoggingVerbosityConfiguration Verbosity { get; }

        string GetExtendedProperty( string name, string defaultValue = null );


        /// <summary>
        /// Writes a logging formattable for calculating the value of a property at the opening of a transaction.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="transactionProperties">A <see cref="TransactionProperties"/> blob with information about the
        /// transaction to be opened.</param>
        /// <param name="defaultValue">Value to be returned if the property is not defined by the
        /// or when the transaction policy does not support calculating extended properties.</param>
        /// <returns>The true value of the formattable if the policy supports extended properties.</returns>
        T EvaluateExtendedOpenExpression<T>( string propertyName,
            in TransactionProperties transactionProperties,
            T defaultValue = default(T),
            ExtendedTransactionExpressionOptions options = ExtendedTransactionExpressionOptions.None );

        /// <summary>
        /// Writes a logging formattable for calculating the value of a property at the closing of a transaction. This
        /// is more powerful than opening properties because the formattable 
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        /// <param name="defaultValue">Value to be returned if the property is not defined by the
        /// or when the transaction policy does not support calculating extended properties.</param>
        /// <returns>The true value of the formattable if the policy supports extended properties.</returns>
        /// <seealso cref="LoggerFactory.GetExtendable" />
        /// <seealso cref="LoggerFactory.IsExtendedPropertyDefined" />.
        T EvaluateExtendedCloseExpression<T>( string propertyName, LoggingTransaction transaction, T defaultValue = default(T), ExtendedTransactionExpressionOptions options = ExtendedTransactionExpressionOptions.None );
    }
}

using System;
using PostSharp.Patterns.Diagnostics.Formatters;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    /// <summary>
    /// See <see cref="TransactionPolicySelectorOptions"/>.
    /// </summary>
    [Flags]
    public enum ExtendedTransactionExpressionOptions
    {
        None = 0,
        /// <summary>
        /// <see cref="TransactionPolicySelectorOptions.ThrowOnExtendedFormattableMemberFailure"/>. To be
        /// used when evaluating extended properties for creating or closing transactions.
        /// </summary>
        Throwing = 1,

        /// <summary>
        /// <see cref="TransactionPolicySelectorOptions.AllowSamplingFunctions"/>.
        /// </summary>
        AllowSamplingFunctions = 2,

        /// <summary>
        /// The name under which the configuration manager (027) reads <see cref="Throwing"/>.
        /// </summary>
        Fallback = Throwing,

        /// <summary>
        /// The name under which the configuration manager (027) reads <see cref="Throwing"/>.
        /// </summary>
        ThrowIfCannotParse = Throwing
    }
}

using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    /// <summary>
    /// Gets a <see cref="TransactionPolicy"/> based on an <see cref="TransactionProperties"/>.
    /// <see cref="ITransactionPolicySelector"/> defines a 
    /// <see cref="GetPolicy(TransactionProperties,bool)"/> method that must be provided by logger factories
    /// that accept transactional activities. Such factories are typically <see cref="LoggerFactory"/>. 
    /// It is possibly to substitute the default selector, or to apply a custom <see cref="ITransactionPolicySelector"/>
    /// to a subset of the log.
    /// </summary>
    public interface ITransactionPolicySelector
    {
        /// <summary>
        /// Requests the <see cref="ITransactionPolicySelector"/> to select a policy based on a given
        /// <see cref="TransactionProperties" />.
        /// </summary>
        /// <param name="properties">A <see cref="TransactionProperties" />.</param>
        /// <param name="throwing">True if the the implementation should throw an exception instead 
        /// of returning <c>null</c> in the case of a configuration error.</param>
        /// <returns>An instance of <see cref="TransactionRequirement"/> if the implementation has identified
        /// the specified properties to match a transactional activity (<see cref="TransactionRequirement.Required"/>)
        /// or distinctively a non-transactional activity (<see cref="TransactionRequirement.Forbidden"/>), or 
        /// <see cref="TransactionRequirement.RequiresNew"/>. It can be <see cref="TransactionRequirement.Default"/>
        /// otherwise.
        /// </returns>
        TransactionRequirement GetTransactionRequirement( in TransactionProperties properties, bool throwing = false );


        /// <summary>
        /// Selects a policy based on a given <see cref="TransactionProperties" />. This method is invoked
        /// by the logging record builders when opening a transactional activity.
        /// </summary>
        /// <param name="properties">A <see cref="TransactionProperties" />.</param>
        ///<param name="throwing">True if the selector should throw instead of returning null when the policy is not found.</param>
        /// <returns>A <see cref="TransactionPolicy"/> or <c>null</c> if the implementation has not identified
        /// the specified properties as defining a transactional activity.</returns>
        ITransactionPolicy GetPolicy( in TransactionProperties properties, bool throwing = false );


    }



}

// The policy selector that 027's LoggingConfigurationManager creates from the <transactions> element of a logging
// configuration, and no part holds.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace PostSharp.Patterns.Diagnostics.Transactions
{
    /// <summary>
    /// Chooses the transaction policy of an activity among the <c>policy</c> elements of a <c>transactions</c>
    /// element: the first one that matches (by <c>type</c> and <c>if</c> expression) applies; its <c>sample</c>
    /// expression tells whether the transaction is sampled, and its <c>verbosity</c> element is the verbosity in force
    /// inside the transaction.
    /// </summary>
    public sealed class TransactionPolicySelector : ITransactionPolicySelector
    {
        private readonly List<TransactionPolicy> policies = new List<TransactionPolicy>();

        public TransactionPolicySelector( LoggingBackend backend, XElement xmlElement, bool throwing = false )
        {
            if ( backend == null )
            {
                throw new ArgumentNullException( nameof(backend) );
            }

            if ( xmlElement == null )
            {
                throw new ArgumentNullException( nameof(xmlElement) );
            }

            if ( xmlElement.Name != "transactions" )
            {
                throw new ArgumentOutOfRangeException( nameof(xmlElement), "An element of name 'transactions' is expected." );
            }

            var expressionCompiler = new ExpressionCompiler();

            foreach ( var policyElement in xmlElement.Elements() )
            {
                this.policies.Add( new TransactionPolicy( backend, policyElement, expressionCompiler, throwing ) );
            }
        }

        public ITransactionPolicy GetPolicy( in TransactionProperties properties, bool throwing = false )
        {
            foreach ( var policy in this.policies )
            {
                if ( policy.Matches( in properties, throwing ) )
                {
                    return policy;
                }
            }

            return null;
        }

        public TransactionRequirement GetTransactionRequirement( in TransactionProperties properties, bool throwing = false )
        {
            foreach ( var policy in this.policies )
            {
                if ( policy.Matches( in properties, throwing ) )
                {
                    return new TransactionRequirement( true, policy.MatchesSampling( in properties, throwing ) );
                }
            }

            return default;
        }
    }
}

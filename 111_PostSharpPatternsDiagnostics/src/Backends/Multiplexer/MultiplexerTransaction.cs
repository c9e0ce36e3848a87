/*
 * Transaction that spans several child backends. TryOpen opens a child transaction for each child
 * whose bit is set in the requirement state and whose backend supplies a policy, and stores it at
 * that child's index. HasChildTransaction lets the record builder keep the force flag for children
 * that hold an open transaction. Close and Dispose are forwarded only to stored child
 * transactions.
 */
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Transactions;

namespace PostSharp.Patterns.Diagnostics.Backends.Multiplexer
{
    internal sealed class MultiplexerTransaction : LoggingTransaction
    {
        private readonly LoggingTransaction[] childTransactions;

        private readonly MultiplexerTypeSource source;

        public MultiplexerTransaction(
            MultiplexerTypeSource source,
            TransactionProperties properties,
            ITransactionPolicy policy ) : base( source, in properties, policy )
        {
            this.source = source;
            // Sized by the number of child sources; a null slot means that child has no open
            // transaction.
            this.childTransactions = new LoggingTransaction[source.Sources.Count];
        }

        public override bool TryOpen( TransactionRequirement openTransactionResult )
        {
            var result = false;

            for ( int i = 0; i < this.childTransactions.Length; i++ )
            {
                var childSource = this.source.Sources[i];

                // Bit i selects child i; with State 0b011, only children 0 and 1 are considered.
                if ( ( openTransactionResult.State & (1 << i) ) != 0 )
                {
                    var policySelector = childSource.Backend.TransactionPolicySelector;

                    // A backend with no policy selector, or whose selector returns no policy, gets
                    // no child transaction.
                    var transactionPolicy = policySelector?.GetPolicy( this.Properties, false );

                    if ( transactionPolicy != null )
                    {
                        var childTransaction = childSource.Backend.CreateTransaction(
                            childSource, this.Properties, transactionPolicy );

                        if ( transactionPolicy != null && childTransaction.TryOpen( openTransactionResult ) )
                        {
                            this.childTransactions[i] = childTransaction;
                            // The result is true if at least one child opened. If children 0 and 1
                            // are selected and only child 1 opens, TryOpen returns true and only
                            // slot 1 is filled.
                            result = true;
                        }
                    }
                }
            }

            return result;
        }

        public override void Close()
        {
            foreach ( var childTransaction in this.childTransactions )
            {
                childTransaction?.Close();
            }
        }

        protected override void Dispose( bool disposing )
        {
            try
            {
                foreach ( var childTransaction in this.childTransactions )
                {
                    childTransaction?.Dispose();
                }
            }
            finally
            {
                // The base is disposed even if a child's Dispose throws.
                base.Dispose( disposing );
            }
        }

        internal bool HasChildTransaction( int i ) => this.childTransactions[i] != null;
    }
}

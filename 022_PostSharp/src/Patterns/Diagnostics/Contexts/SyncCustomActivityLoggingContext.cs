using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Transactions;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Describes the logging context of a synchronous custom activity.
    /// </summary>
    public class SyncCustomActivityLoggingContext : SyncLoggingContext, ICustomActivityLoggingContext
    {
        private OpenActivityOptions options;

        private LoggingTransaction? transaction;

        /// <summary>
        /// Gets the current <see cref="LoggingTransaction"/>, if any.
        /// </summary>
        public override LoggingTransaction? DefinedTransaction => this.transaction;

        /// <summary>
        /// Gets the timestamp at the beginning of the activity.
        /// </summary>
        public double StartTimestamp { get; private set; }

        /// <summary>
        /// Gets the type of custom activity.
        /// </summary>
        public LogActivityKind CustomActivityKind => this.options.Kind;

        /// <inheritdoc />
        public override string? SyntheticRootId => this.options.SyntheticRootId;

        /// <inheritdoc />
        public override string? SyntheticParentId => this.options.SyntheticParentId;

        public override bool IsHidden => this.options.IsHidden;

        public SyncCustomActivityLoggingContext( ThreadLoggingContext threadContext )
            : base( threadContext, LoggingContextKind.SyncCustomActivity )
        {
        }

        /// <summary>
        /// Returns the current <see cref="SyncCustomActivityLoggingContext"/> back to the thread pool. 
        /// </summary>
        protected override void ReturnToPool()
        {
            this.ThreadContext.ReturnToPool( this );
        }


        /// <summary>
        /// Initializes the current <see cref="SyncCustomActivityLoggingContext"/> that has been allocated from the pool.
        /// </summary>
        /// <param name="typeSource">Logging type source for the current context.</param>
        /// <param name="options">Options to be applied to the new activity.</param>
        public virtual void Open( LoggingTypeSource typeSource, in OpenActivityOptions options )
        {
            if ( options.TransactionRequirement.RequiresTransaction && this.Backend.TryOpenTransaction( typeSource, in options, out this.transaction ) )
            {
                // Transaction started, the typeSource need to be updated to take parent into account.
                var newTypeSource = this.Backend.CurrentContextLocalConfiguration.Verbosity.GetSourceIgnoringCache( typeSource.Role, typeSource.SourceType, typeSource.FullName );
                typeSource = newTypeSource;
            }

            ThreadLoggingContext? threadContext = null;

            this.Open( typeSource, ref threadContext, options.Data );
            this.Source = typeSource;

            this.options = options;

            if ( this.Backend.Options.IncludeActivityExecutionTime )
            {
                this.StartTimestamp = LoggingServices.CurrentTimestamp;
            }

            this.GenerateId( options.IsSyntheticRootId );

            this.PushExecutionContextData();
        }

        public override void SetWaitDependency( object? waited )
        {
            // Nothing to do.
        }

        protected override LoggingExecutionContextData GetExecutionContextData( LoggingExecutionContextData current, bool requireNew )
        {
            LoggingExecutionContextData result = base.GetExecutionContextData( current, requireNew || this.DefinedTransaction != null );

            if (this.DefinedTransaction != null)
            {
                result.Transaction = this.DefinedTransaction;
            }

            return result;
        }

        /// <summary>
        /// Closes the current activity and recycles the current <see cref="SyncCustomActivityLoggingContext"/>.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            this.transaction?.Close();
            base.Dispose( disposing );

            this.options = default;
            this.StartTimestamp = 0;
            this.transaction?.Dispose();
            this.transaction = null;
        }
    }
}

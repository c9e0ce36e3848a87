using System.Threading;
using PostSharp.Patterns.Diagnostics.Transactions;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Holds the execution context (current transaction, current activity ID, properties, current
    /// activity, current activity node) that is associated with an async flow.
    /// </summary>
    public class LoggingExecutionContextData : IHierarchicalContextIdInfo
    {
        private long nextChildId;

        private LoggingExecutionContextData childIdSource;

        internal bool LacksId => this.ContextId == 0;

        internal LoggingContextLocalConfiguration CurrentVerbosityConfiguration { get; set; }

        internal LoggingExecutionContextData NearestAncestorWithProperties { get; set; }

        internal LoggingExecutionContextData Parent { get; set; }

        internal long ContextId { get; set; }

        internal string SyntheticIdRootOverride { get; set; }

        internal string SyntheticIdParentOverride { get; set; }

        internal ContextIdGenerationStrategy IdGenerationStrategy { get; set; }

        internal Custom.LogEventData EventData { get; set; }

        /// <summary>
        /// Gets the transaction associated with the current execution flow.
        /// </summary>
        public LoggingTransaction Transaction { get; internal set; }

        internal AsyncLoggingContext AsyncLoggingContext { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingExecutionContextData"/> class. This constructor should
        /// not be used except by child types.
        /// </summary>
        protected internal LoggingExecutionContextData()
        { }

        /// <summary>
        /// Clones the current <see cref="LoggingExecutionContextData"/> instance.
        /// </summary>
        /// <returns>The result of the clone operation.</returns>
        public LoggingExecutionContextData Clone()
        {
            var clone = (LoggingExecutionContextData) this.MemberwiseClone();
            clone.nextChildId = 0;
            clone.childIdSource = null;

            return clone;
        }

        internal LoggingExecutionContextData WithConfiguration( LoggingContextLocalConfiguration newConfiguration )
        {
            var clone = Clone();
            clone.childIdSource = this.childIdSource ?? this;
            clone.CurrentVerbosityConfiguration = newConfiguration;
            return clone;
        }

        IHierarchicalContextIdInfo IHierarchicalContextIdInfo.Parent => this.Parent;

        long IHierarchicalContextIdInfo.ContextId => this.ContextId;

        string IHierarchicalContextIdInfo.SyntheticIdRootOverride => this.SyntheticIdRootOverride;

        string IHierarchicalContextIdInfo.SyntheticIdParentOverride => this.SyntheticIdParentOverride;

        ContextIdGenerationStrategy IHierarchicalContextIdInfo.IdGenerationStrategy => this.IdGenerationStrategy;

        /// <summary>
        /// Generates the next child context ID for the context described by this data.
        /// </summary>
        /// <returns>Returns a new child context ID.</returns>
        public long GenerateChildContextId()
        {
            return Interlocked.Increment( ref (this.childIdSource ?? this).nextChildId );
        }
    }
}

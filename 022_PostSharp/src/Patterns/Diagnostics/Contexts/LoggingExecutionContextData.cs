/*
 * Holds the logging state attached to an execution context: a parent link, a numeric context id
 * with optional synthetic id overrides and strategy, verbosity configuration, event data,
 * transaction and async context. Clone makes a shallow copy whose child-id counter restarts.
 * WithConfiguration makes a copy that keeps drawing child ids from the object it came from, so a
 * configuration change does not fork id numbering. GenerateChildContextId increments whichever
 * object owns the counter.
 */
using System.Threading;
using PostSharp.Patterns.Diagnostics.Contexts.Extensions;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Remoting;
using PostSharp.Patterns.Diagnostics.Transactions;
using PostSharp.Patterns.Formatters;
// ReSharper disable ImpureMethodCallOnReadonlyValueField

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents the data attached to an execution context.
    /// </summary>
    public class LoggingExecutionContextData : IHierarchicalContextIdInfo
    {
        /// <summary>
        /// A ContextId of zero is read as the unassigned value.
        /// </summary>
        internal bool LacksId => this.ContextId == 0;

        internal LoggingContextLocalConfiguration CurrentVerbosityConfiguration { get; set; }

        internal LoggingExecutionContextData NearestAncestorWithProperties { get; set; }

        internal LoggingExecutionContextData Parent { get; set; }
        internal long ContextId { get; set; }

        internal string SyntheticIdRootOverride { get; set; }

        internal string SyntheticIdParentOverride { get; set; }

        internal ContextIdGenerationStrategy IdGenerationStrategy { get; set; }

        internal LogEventData EventData { get; set; }
        public LoggingTransaction Transaction { get; internal set; }

        internal AsyncLoggingContext AsyncLoggingContext { get; set; }

        protected internal LoggingExecutionContextData() { }

        public LoggingExecutionContextData Clone()
        {
            // MemberwiseClone copies the counter and the redirect too, so both are reset below;
            // otherwise the copy would continue or share the source's numbering.
            LoggingExecutionContextData clone = (LoggingExecutionContextData) this.MemberwiseClone();
            clone.nextChildId = 0;
            clone.childIdSource = null;

            return clone;
        }

        internal LoggingExecutionContextData WithConfiguration( LoggingContextLocalConfiguration newConfiguration )
        {
            LoggingExecutionContextData clone = this.Clone();
            // Example: A with no redirect gives B with childIdSource A; B.WithConfiguration gives
            // C, which also points at A because B's redirect is followed. All three then number
            // their children from A's counter.
            clone.childIdSource = this.childIdSource ?? this;
            clone.CurrentVerbosityConfiguration = newConfiguration;

            return clone;
        }

        IHierarchicalContextIdInfo IHierarchicalContextIdInfo.Parent => this.Parent;

        long IHierarchicalContextIdInfo.ContextId => this.ContextId;

        string IHierarchicalContextIdInfo.SyntheticIdRootOverride => this.SyntheticIdRootOverride;

        string IHierarchicalContextIdInfo.SyntheticIdParentOverride => this.SyntheticIdParentOverride;
        
        ContextIdGenerationStrategy IHierarchicalContextIdInfo.IdGenerationStrategy => this.IdGenerationStrategy;

        private long nextChildId;

        private LoggingExecutionContextData childIdSource;

        /// <summary>
        /// Interlocked keeps concurrent callers from getting the same id; because the counter
        /// starts at 0, the first call returns 1.
        /// </summary>
        public long GenerateChildContextId()
            => Interlocked.Increment( ref (this.childIdSource ?? this).nextChildId );
    }
}

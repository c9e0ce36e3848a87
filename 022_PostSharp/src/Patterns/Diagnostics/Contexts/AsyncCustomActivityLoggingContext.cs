using System.Threading.Tasks;
using PostSharp.Patterns.Diagnostics.Backends.Configuration;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Formatters;
using PostSharp.Patterns.Diagnostics.Transactions;
using PostSharp.Aspects;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Logging context for structured logging <see cref="LoggingServices.OpenActivity(LoggingTypeSource,PostSharp.Patterns.Diagnostics.OpenActivityOptions)"/>.
    /// This type is not disposable but exposes methods <see cref="Open"/>
    /// and <see cref="Close"/>for integration with tools that do not support the C# <c>using</c> statement (e.g. Razor).
    /// </summary>
    public class AsyncCustomActivityLoggingContext : AsyncLoggingContext, ICustomActivityLoggingContext
    {
        private OpenActivityOptions options;
        private LoggingTransaction transaction;

        public override LoggingTransaction DefinedTransaction => this.transaction;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncCustomActivityLoggingContext"/> class.
        /// </summary>
        public AsyncCustomActivityLoggingContext(LoggingBackend backend)
            : base(backend, LoggingContextKind.AsyncCustomActivity)
        {
        }

        public double StartTimestamp { get; private set; }

        public LogActivityKind CustomActivityKind => this.options.Kind;

        public override bool IsHidden => this.options.IsHidden;

        public override string SyntheticRootId => this.options.SyntheticRootId;

        public override string SyntheticParentId => this.options.SyntheticParentId;

        internal AsyncCallId Task { get; private set; }

        /// <summary>
        /// Completes the association of the current thread to the new context.
        /// </summary>
        /// <param name="typeSource">Source of type logging, including source role, type and icon.</param>
        /// <param name="options">A <see cref="PostSharp.Patterns.Diagnostics.OpenActivityOptions"/> that specifies options to be applied to the
        /// new context.</param>
        public virtual void Open(LoggingTypeSource typeSource, in OpenActivityOptions options)
        {
            if (
                options.TransactionRequirement.RequiresTransaction &&
                this.Backend.TryOpenTransaction(typeSource, in options, out this.transaction))
                typeSource = this.Backend.CurrentContextLocalConfiguration.Verbosity.GetSourceIgnoringCache(typeSource.Role, typeSource.SourceType, typeSource.FullName);

            ThreadLoggingContext threadContext = null;
            this.Open(typeSource, ref threadContext, options.Data);

            this.options = options;

            if (this.Backend.Options.IncludeActivityExecutionTime)
            {
                this.StartTimestamp = LoggingServices.CurrentTimestamp;
            }

            this.Task = AwaitInstrumentationServices.CurrentTask;
            
            this.GenerateId(options.IsSyntheticRootId);
            this.PushExecutionContextData();
        }

        /// <summary>
        /// Generates an execution context data usable in the context of the current context.
        /// </summary>
        /// <returns>An execution context data.</returns>
        protected override LoggingExecutionContextData GetExecutionContextData(LoggingExecutionContextData current, bool requireNew)
        {
            var context = base.GetExecutionContextData(current, requireNew || this.DefinedTransaction != null);
            
            if ( this.DefinedTransaction != null )
            {
                context.Transaction = this.transaction;
            }

            return context;
        }

        /// <summary>
        /// Sets the resource the current activity is waiting for.
        /// </summary>
        /// <param name="waited">The waited resource.</param>
        public override void SetWaitDependency(object waited)
        {
        }

        protected override void Dispose(bool disposing)
        {
            this.transaction?.Close();

            base.Dispose(disposing);

            this.options = default;

            this.transaction?.Dispose();
            this.transaction = null;
        }
    }
}

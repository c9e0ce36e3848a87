using PostSharp.Patterns.Diagnostics.Backend;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    public struct CorrelationCookie
    {
        public CorrelationCookie(ILoggingContext parentContext)
        {
            ParentContext = parentContext;
        }

        public ILoggingContext ParentContext { get; }

        public static CorrelationCookie Null => default;
    }

    /// <summary>
    /// Represents the context of an asynchronous custom activity.
    /// Instances of the context are opened when the activity starts.
    /// </summary>
    public class AsyncCustomActivityLoggingContext : AsyncLoggingContext, ICustomActivityLoggingContext
    {
        private OpenActivityOptions options;

        /// <summary>
        /// Context creator.
        /// </summary>
        public AsyncCustomActivityLoggingContext(LoggingBackend backend)
            : base(backend, LoggingContextKind.AsyncCustomActivity)
        {

        }

        public double StartTimestamp { get; private set; }

        /// <summary>
        /// Returns the custom activity kind.
        /// </summary>
        public LogActivityKind CustomActivityKind => this.options.Kind;

        internal PostSharp.Aspects.AsyncCallId Task { get; private set; }

        /// <summary>
        /// Opens the context and fills the log record with all required data.
        /// </summary>
        /// <param name="typeSource">
        /// The <see cref="LoggingTypeSource" /> of the concrete type executing the aspect.</param>
        /// <param name="options">Options of context that is being opened.</param>
        public virtual void Open(LoggingTypeSource typeSource, in OpenActivityOptions options)
        {
            this.Open(typeSource, null, options.Properties);
            this.options = options;
            if (this.Backend.Options.IncludeActivityExecutionTime)
            {
                this.StartTimestamp = LoggingServices.CurrentTimestamp;
            }

            this.Task = PostSharp.Aspects.Advices.AwaitInstrumentationServices.CurrentTask;

            this.GenerateId(options.IsSyntheticRootId);
        }

        public override bool IsHidden => this.options.IsHidden;

        public override string SyntheticRootId => this.options.SyntheticRootId;
        public override string SyntheticParentId => this.options.SyntheticParentId;

        public override void SetWaitDependency( object waited )
        {
        }

        protected override void Dispose( bool disposing )
        {
            base.Dispose( disposing );
            this.options = default;
        }
    }
}

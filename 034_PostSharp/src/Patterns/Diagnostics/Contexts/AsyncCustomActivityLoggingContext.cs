using PostSharp.Aspects;
using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics.Contexts
{
    /// <summary>
    /// Represents a logging context related to custom-instrumented asynchronous activities (<see cref="LogActivityKind.CustomActivity"/>). 
    /// </summary>
    public class AsyncCustomActivityLoggingContext : AsyncLoggingContext, ICustomActivityLoggingContext
    {
        private OpenActivityOptions options;

        /// <summary>
        /// Gets the time when the context was started.
        /// </summary>
        public double StartTimestamp { get; private set; }

        /// <inheritdoc />
        public LogActivityKind CustomActivityKind => this.options.Kind;

        /// <inheritdoc />
        public override bool IsHidden => this.options.IsHidden;

        /// <inheritdoc />
        public override string SyntheticRootId => this.options.SyntheticRootId;

        /// <inheritdoc />
        public override string SyntheticParentId => this.options.SyntheticParentId;

        /// <summary>
        /// Initializes a new instance of the <see cref="AsyncCustomActivityLoggingContext"/> class.
        /// </summary>
        /// <param name="backend">The logger to which this context belongs.</param>
        public AsyncCustomActivityLoggingContext(LoggingBackend backend) : base(backend, LoggingContextKind.AsyncCustomActivity)
        {
        }

        /// <summary>
        /// Gets the asynchronous call that was current when the context was opened.
        /// </summary>
        internal AsyncCallId Task { get; private set; }

        /// <summary>
        /// Implements the <see cref="LogActivityAttribute"/> aspect.
        /// </summary>
        /// <param name="typeSource">Caller type.</param>
        /// <param name="options">Activity options.</param>
        public virtual void Open(LoggingTypeSource typeSource, in OpenActivityOptions options)
        {
            this.Open(typeSource, null, options.Properties);

            this.options = options;

            if ( this.Backend.Options.IncludeActivityExecutionTime )
            {
                this.StartTimestamp = LoggingServices.CurrentTimestamp;
            }

            this.Task = AwaitInstrumentationServices.CurrentTask;

            this.GenerateId( options.IsSyntheticRootId );
        }

        /// <inheritdoc />
        public override void SetWaitDependency(object waited)
        {
            // We don't need to add this information in logs.
        }

        /// <inheritdoc />
        protected override void Dispose( bool disposing )
        {
            base.Dispose(disposing);

            this.options = default(OpenActivityOptions);
        }
    }
}

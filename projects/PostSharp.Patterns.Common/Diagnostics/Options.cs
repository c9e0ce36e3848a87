using PostSharp.Patterns.Diagnostics.Custom;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Kinds of activities.
    /// </summary>
    public enum LogActivityKind
    {
        /// <summary>
        /// An activity opened by the program through the manual logging API.
        /// </summary>
        Default,

        /// <summary>
        /// A task.
        /// </summary>
        Task,

        /// <summary>
        /// The start of a task, which runs in another activity.
        /// </summary>
        TaskLauncher,

        /// <summary>
        /// The wait for a task or a lock.
        /// </summary>
        Wait
    }

    /// <summary>
    /// Options of the opening of an activity.
    /// </summary>
    public struct OpenActivityOptions
    {
        /// <summary>
        /// Initializes options whose properties come from an object (see <see cref="LogEventData.Create(object,LogEventMetadata)"/>).
        /// </summary>
        public OpenActivityOptions( object data ) : this( LogEventData.Create( data ) )
        {
        }

        public OpenActivityOptions( in LogEventData data ) : this()
        {
            this.Data = data;
        }

        public LogActivityKind Kind { get; set; }

        /// <summary>
        /// Gets or sets the level of the activity.
        /// </summary>
        public LogLevel Level { get; set; }

        /// <summary>
        /// Gets or sets the options of the incoming request that the activity serves, if any.
        /// </summary>
        public IncomingRequestOptions IncomingRequestOptions { get; set; }

        /// <summary>
        /// Gets or sets the properties of the activity.
        /// </summary>
        public LogEventData Data { get; set; }

        /// <summary>
        /// Gets or sets whether the activity is opened in an async method (and can be suspended and resumed).
        /// </summary>
        public bool IsAsync { get; set; }

        /// <summary>
        /// Gets or sets whether the activity is not written by the backend, but still defines a context (and its properties).
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// Gets or sets an identifier that the activity takes instead of its parent's, e.g. received from a remote caller.
        /// </summary>
        public string SyntheticParentId { get; set; }

        /// <summary>
        /// Gets or sets an identifier of the root of the activities, e.g. received from a remote caller.
        /// </summary>
        public string SyntheticRootId { get; set; }

        /// <summary>
        /// Gets or sets whether the activity is a root, i.e. gets an identifier of its own.
        /// </summary>
        public bool IsSyntheticRootId { get; set; }

        /// <summary>
        /// Gets or sets whether the activity opens a transaction.
        /// </summary>
        public TransactionRequirement TransactionRequirement { get; set; }
    }

    /// <summary>
    /// Options of an incoming request (see the correlation protocols of the logging library).
    /// </summary>
    public readonly struct IncomingRequestOptions
    {
    }

    /// <summary>
    /// Options of the closing of an activity.
    /// </summary>
    public readonly struct CloseActivityOptions
    {
        public CloseActivityOptions( object data ) : this( LogEventData.Create( data ) )
        {
        }

        public CloseActivityOptions( in LogEventData data )
        {
            this.Data = data;
        }

        public LogEventData Data { get; }
    }

    /// <summary>
    /// Options of the writing of a message.
    /// </summary>
    public readonly struct WriteMessageOptions
    {
        public WriteMessageOptions( object data ) : this( LogEventData.Create( data ) )
        {
        }

        public WriteMessageOptions( in LogEventData data )
        {
            this.Data = data;
        }

        public LogEventData Data { get; }
    }

    /// <summary>
    /// Tells whether an activity opens a transaction; the multiplexer keeps one bit per child backend in <see cref="State"/>.
    /// </summary>
    public readonly struct TransactionRequirement
    {
        public TransactionRequirement( short state, bool isSampled )
        {
            this.State = state;
            this.IsSampled = isSampled;
        }

        public TransactionRequirement( bool requiresTransaction, bool isSampled ) : this( requiresTransaction ? (short) 1 : (short) 0, isSampled )
        {
        }

        public short State { get; }

        public bool RequiresTransaction => this.State != 0;

        public bool IsSampled { get; }

        public TransactionRequirement WithRequiresTransaction( bool requiresTransaction )
            => new TransactionRequirement( requiresTransaction, this.IsSampled );

        public override string ToString() => $"RequiresTransaction={this.RequiresTransaction}, IsSampled={this.IsSampled}";
    }
}

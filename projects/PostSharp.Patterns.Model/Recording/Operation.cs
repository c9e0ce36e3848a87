using System;
using PostSharp.Patterns.Recording.Operations;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// A change recorded by a <see cref="Recorder"/>, which can be undone and redone.
    /// </summary>
    public abstract class Operation
    {
        /// <summary>
        /// Gets the composite operation that holds the current operation, or <c>null</c>.
        /// </summary>
        internal CompositeOperation Parent { get; set; }

        /// <summary>
        /// Gets the kind of operation.
        /// </summary>
        public abstract OperationKind OperationKind { get; }

        /// <summary>
        /// Gets the descriptor of the operation, used to format its name.
        /// </summary>
        public virtual IOperationDescriptor OperationDescriptor =>
            this as IOperationDescriptor ?? new SystemOperationDescriptor( this.OperationKind );

        /// <summary>
        /// Gets the name of the operation, as formatted by <see cref="RecordingServices.OperationFormatter"/>.
        /// </summary>
        public string Name => RecordingServices.OperationFormatter.FormatOperation( this );

        /// <summary>
        /// Reverts the change.
        /// </summary>
        protected internal abstract void Undo( ReplayContext context );

        /// <summary>
        /// Applies the change again after it has been undone.
        /// </summary>
        protected internal abstract void Redo( ReplayContext context );

        /// <summary>
        /// Calls an action for each object that the operation changes.
        /// </summary>
        public abstract void VisitAffectedObjects( Action<object> action );

        /// <summary>
        /// Tells whether a subsequent operation can be merged into the current one.
        /// </summary>
        protected internal virtual MergeStatus GetMergeStatus( Operation subsequent ) => MergeStatus.None;

        /// <summary>
        /// Merges a subsequent operation into the current one.
        /// </summary>
        protected internal virtual void Merge( Operation subsequent )
        {
            throw new NotSupportedException( "The operation cannot be merged." );
        }

        /// <inheritdoc />
        public override string ToString() => this.Name ?? this.OperationKind.ToString();
    }

    /// <summary>
    /// An operation on a <see cref="Recorder"/> itself (attaching or detaching an object).
    /// </summary>
    public abstract class RecorderOperation : Operation
    {
        internal RecorderOperation( Recorder recorder )
        {
            this.Recorder = recorder;
        }

        /// <summary>
        /// Gets the recorder.
        /// </summary>
        public Recorder Recorder { get; }

        /// <inheritdoc />
        public override void VisitAffectedObjects( Action<object> action )
        {
            action( this.Recorder );
        }
    }
}

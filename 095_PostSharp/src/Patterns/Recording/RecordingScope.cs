using System;
using PostSharp.Patterns.Recording.Operations;

namespace PostSharp.Patterns.Recording
{
    public sealed class RecordingScope : IDisposable
    {
        readonly Recorder recorder;
        readonly CompositeOperation operation;
        private bool disposed;


        readonly RecordingScopeOption option;

        internal CompositeOperation Operation => this.operation;

        private bool failed = true;


        internal RecordingScope( Recorder recorder, CompositeOperation operation, RecordingScopeOption option )
        {
            this.recorder = recorder;
            this.operation = operation;
            this.option = option;
        }

        internal bool RequiresOperationDescriptor => this.operation.IsTopLevel;

        /// <summary>
        /// Gets or sets an <see cref="IOperationDescriptor"/> describing the current composite operation.
        /// </summary>
        /// <remarks>
        /// Every time a change is recorded, you can ensure that this descriptor is set. Otherwise, the
        /// composite operation is of kind <see cref="OperationKind.Composite"/>.
        /// </remarks>
        public IOperationDescriptor OperationDescriptor
        {
            get { return this.operation.OperationDescriptor; }
            set { this.operation.SetOperationDescriptor( value ); }
        }

        /// <summary>
        /// Finishes the <see cref="RecordingScope" />.
        /// </summary>
        /// <remarks>
        /// Call this method when leaving a code block where a scope has been started. You can also
        /// use a <c>using</c> block.
        /// </remarks>
        public void Dispose()
        {
            if ( this.disposed )
            {
                return;
            }

            this.disposed = true;

            this.recorder.CloseScope( this, this.option == RecordingScopeOption.Atomic && this.failed );
        }


        /// <summary>
        /// Finishes the <see cref="RecordingScope"/> and commits the operations recorded at this level,
        /// even if <see cref="RecordingScopeAttribute"/> was specified with <see cref="RecordingScopeOption.Atomic"/>.
        /// </summary>
        /// <remarks>
        /// Call this method when leaving a code block where a scope has been started. You can also
        /// use a <c>using</c> block.
        /// </remarks>
        public void Complete()
        {
            this.failed = false;
            this.Dispose();
        }
    }

}

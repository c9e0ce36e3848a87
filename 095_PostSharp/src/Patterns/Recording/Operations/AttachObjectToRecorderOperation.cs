/*
 * Records that an object was attached to a Recorder so the attachment can be replayed. Undo
 * detaches it again with the untrack options captured at recording time, and Redo reattaches it
 * through AttachImpl.
 */
namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="Recorder.Attach"/>.
    /// </summary>
    public sealed class AttachObjectToRecorderOperation : RecorderOperation
    {
        /// <summary>
        /// Only Undo uses this, passing it to Detach; the AttachImpl call in Redo does not take it.
        /// </summary>
        private readonly UntrackOptions untrackOptions;

        public object Object
        {
            get;
            private set;
        }

        internal AttachObjectToRecorderOperation( Recorder recorder, object recordable, UntrackOptions untrackOptions )
            : base( recorder )
        {
            this.Object = recordable;
            this.untrackOptions = untrackOptions;
        }

        protected internal override void Undo( ReplayContext context )
        {
            this.Recorder.Detach( this.Object, this.untrackOptions, false );
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Recorder.AttachImpl( this.Object, false );
        }

        public override OperationKind OperationKind { get { return OperationKind.AttachRecorderToObject; } }
    }
}

/*
 * Mirror of the attach operation: it records that an object was detached from a Recorder. Undo
 * reattaches it through AttachImpl, and Redo detaches it again with the untrack options captured
 * when the detach was recorded.
 */
namespace PostSharp.Patterns.Recording.Operations
{
    /// <summary>
    /// Change semantic of <see cref="Recorder.Detach"/> and <see cref="Recorder.DetachHierarchically"/>.
    /// </summary>
    public sealed class DetachObjectFromRecorderOperation : RecorderOperation
    {
        /// <summary>
        /// Only Redo uses this; reattaching does not take it.
        /// </summary>
        readonly UntrackOptions untrackOptions;


        public object Object
        {
            get; private set;
        }

        internal DetachObjectFromRecorderOperation( Recorder recorder, object recordable, UntrackOptions untrackOptions )
            : base( recorder )
        {
            this.Object = recordable;
            this.untrackOptions = untrackOptions;
        }

        protected internal override void Undo( ReplayContext context )
        {
            this.Recorder.AttachImpl( this.Object, false );
        }

        protected internal override void Redo( ReplayContext context )
        {
            this.Recorder.Detach( this.Object, this.untrackOptions, false );
        }

        public override OperationKind OperationKind { get { return OperationKind.DetachRecorderFromObject; } }
    }
}

using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
    public class StackFrameViewModel
    {
        private readonly RecordAddress<StackFrameRecord> stackFrameAddress;
        private readonly unsafe StackFrameRecord* stackFrameRecord;

        public unsafe StackFrameViewModel( RecordAddress<StackFrameRecord> stackFrameAddress )
        {
            this.stackFrameAddress = stackFrameAddress;
            this.stackFrameRecord = (StackFrameRecord*) stackFrameAddress.Record;
        }

        public unsafe string Description => this.stackFrameAddress.Page.ReadString( this.stackFrameRecord->MethodSignature );
    }
}

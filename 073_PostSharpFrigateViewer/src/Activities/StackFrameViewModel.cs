/*
 * Exposes one recorded stack frame to the UI as its method signature text.
 */
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Viewer.Activities
{
    public class StackFrameViewModel
    {
        private readonly StackFrameModel stackFrame;

        public StackFrameViewModel( StackFrameModel stackFrame )
        {
            this.stackFrame = stackFrame;
        }

        public string Description => this.stackFrame.MethodSignature.ToString();
    }
}

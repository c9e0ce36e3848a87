using PostSharp.VisualStudio.Debugging.Common.Reflection;

namespace PostSharp.VisualStudio.Debugging.Common.Stack
{
    /// <summary>
    /// A frame of an asynchronous call: its kick-off method and the state machine's MoveNext, bound to a stack
    /// position while the call runs on the thread.
    /// </summary>
    internal struct AsyncFrame
    {
        public AsyncFrame(long asyncCallId, IReflectedMethod method, IReflectedMethod moveNextMethod) : this()
        {
            this.AsyncCallId = asyncCallId;
            this.Method = method;
            this.MoveNextMethod = moveNextMethod;
        }

        /// <summary>
        /// Associates the frame with the other frames of the same logical call stack.
        /// </summary>
        public long AsyncCallId { get; }

        public IReflectedMethod Method { get; }

        public IReflectedMethod MoveNextMethod { get; }

        public long? FrameBase { get; set; }

        public int? NativeOffset { get; set; }

        public int? IlOffset { get; set; }

        public override string ToString() => $"{this.AsyncCallId} {this.IlOffset:x4} {this.MoveNextMethod}";
    }
}

using System.Threading;
using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    /// <summary>
    /// An instrumented frame of the thread's call stack (the synchronous counterpart of <see cref="InstrumentedAsyncFrame"/>).
    /// </summary>
    internal class InstrumentedStackFrame : InstrumentedFrame
    {
        public InstrumentedStackFrame(StackFrame frame)
        {
            this.Method = frame.Method;
            this._ilOffset = frame.ILOffset;
            this._nativeOffset = frame.NativeOffset;
            Interlocked.Exchange(ref this._frameBase, frame.FrameBase);
        }

        public override string ToString()
        {
            return $"[FrameBase={this.FrameBase:x}; Method={this.Method}]";
        }
    }
}

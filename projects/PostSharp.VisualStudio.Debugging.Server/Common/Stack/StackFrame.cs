using PostSharp.VisualStudio.Debugging.Common.Reflection;

namespace PostSharp.VisualStudio.Debugging.Common.Stack
{
    /// <summary>
    /// A frame in the program stack.
    /// </summary>
    internal readonly struct StackFrame
    {
        public StackFrame(IReflectedMethod method, long frameBase, int nativeOffset, int ilOffset)
        {
            this.Method = method;
            this.FrameBase = frameBase;
            this.NativeOffset = nativeOffset;
            this.ILOffset = ilOffset;
        }

        /// <summary>
        /// The method of the frame, or <c>null</c>.
        /// </summary>
        public IReflectedMethod Method { get; }

        public long FrameBase { get; }

        /// <summary>
        /// The IL offset, or <c>-1</c> if unknown.
        /// </summary>
        public int ILOffset { get; }

        /// <summary>
        /// The IL offset under the name the stepper service reads it by.
        /// </summary>
        public int IlOffset => this.ILOffset;

        /// <summary>
        /// The native code offset, or <c>-1</c> if unknown.
        /// </summary>
        public int NativeOffset { get; }

        public override string ToString() => $"{this.ILOffset:x4} {this.Method}";
    }
}

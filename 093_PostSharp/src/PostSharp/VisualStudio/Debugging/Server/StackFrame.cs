using PostSharp.VisualStudio.Debugging.Server.Reflection;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// A frame in the program stack.
    /// </summary>
    internal struct StackFrame
    {
        /// <summary>
        /// Gets the method associated with the current frame.
        /// Can be <c>null</c>.
        /// </summary>
        public IReflectedMethod Method { get; }

        /// <summary>
        /// Gets the stack pointer value corresponding to the current frame on the stack, not the beginning of
        /// the local variables.
        /// </summary>
        public long FrameBase { get; }

        /// <summary>
        /// Gets the IL offset or <c>-1</c> if unknown.
        /// </summary>
        public int ILOffset { get; }

        /// <summary>
        /// Gets the native code offset or <c>-1</c> if unknown.
        /// </summary>
        public int NativeOffset { get; }

        public StackFrame( IReflectedMethod method, long frameBase, int nativeOffset, int ilOffset )
        {
            this.Method = method;
            this.FrameBase = frameBase;
            this.ILOffset = ilOffset;
            this.NativeOffset = nativeOffset;
        }

        public override string ToString()
        {
            return string.Format("{0:x4} {1}", this.ILOffset, this.Method);
        }
    }
}

using PostSharp.VisualStudio.Debugging.Server.Reflection;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// A frame in an asynchronous task.
    /// </summary>
    internal struct AsyncFrame
    {
        /// <summary>
        /// Gets the async call identifier, used to associate an async frame with other frames
        /// of the same logical call stack.
        /// </summary>
        public long AsyncCallId { get; }

        public IReflectedMethod Method { get; }

        public IReflectedMethod MoveNextMethod { get; }

        public long? FrameBase { get; set; }

        public int? NativeOffset { get; set; }

        public int? ILOffset { get; set; }

        public AsyncFrame( long asyncCallId, IReflectedMethod method, IReflectedMethod moveNextMethod ) : this()
        {
            this.AsyncCallId = asyncCallId;
            this.Method = method;
            this.MoveNextMethod = moveNextMethod;
        }


        public override string ToString()
        {
            return $"{AsyncCallId} {ILOffset:x4} {MoveNextMethod}";
        }
    }
}

/*
 * Tracks one async state-machine call across debugger stops, identified by its async call id and
 * method. The constructor copies the offsets and frame base, using -1 where the runtime gives
 * none. Update refreshes them and reports whether the call moved or reached a finally. Matches
 * tells whether a runtime frame is the same call.
 */
using System.Threading;
using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    internal class InstrumentedAsyncFrame : InstrumentedFrame
    {
        public long AsyncCallId { get; }
        public PostSharp.VisualStudio.Debugging.Common.Reflection.IReflectedMethod MoveNextMethod { get; }

        public InstrumentedAsyncFrame(PostSharp.VisualStudio.Debugging.Common.Stack.AsyncFrame frame)
        {
            this.AsyncCallId = frame.AsyncCallId;
            this.Method = frame.Method;
            this.MoveNextMethod = frame.MoveNextMethod;
            this._ilOffset = frame.IlOffset ?? -1;
            this._nativeOffset = frame.NativeOffset ?? -1;
            Interlocked.Exchange(ref this._frameBase, frame.FrameBase ?? -1);
        }

        /// <summary>
        /// Returns None when the IL offset, native offset and frame base all equal the stored
        /// values, or when the new IL offset is null. Fields are stored only if the new frame has a
        /// frame base, but the result still comes from the new IL offset. For example, with stored
        /// IL 10 and new IL 24 plus a frame base, the fields become 24, and the result is Expired
        /// if the point active at 24 is a finally, otherwise Updated.
        /// </summary>
        public InstrumentedFrameUpdateResult Update(PostSharp.VisualStudio.Debugging.Common.Stack.AsyncFrame newFrame)
        {
            if (this.IlOffset == newFrame.IlOffset &&
                this._nativeOffset == newFrame.NativeOffset &&
                Interlocked.Read(ref this._frameBase) == newFrame.FrameBase)
            {
                return InstrumentedFrameUpdateResult.None;
            }

            if (newFrame.FrameBase is not null)
            {
                Interlocked.Exchange(ref this._frameBase, newFrame.FrameBase.Value);
                this._ilOffset = newFrame.IlOffset ?? -1;
                this._nativeOffset = newFrame.NativeOffset ?? -1;
            }

            if (newFrame.IlOffset == null)
            {
                return InstrumentedFrameUpdateResult.None;
            }

            if (newFrame.MoveNextMethod.SequencePoints.GetActiveSequencePoint(newFrame.IlOffset.Value) is { } sequencePoint &&
                sequencePoint.IsFinally())
            {
                return InstrumentedFrameUpdateResult.Expired;
            }

            return InstrumentedFrameUpdateResult.Updated;
        }

        /// <summary>
        /// The method is compared by reference, not by value.
        /// </summary>
        public bool Matches(AsyncFrame asyncFrame)
        {
            return this.AsyncCallId == asyncFrame.AsyncCallId &&
                   ReferenceEquals(this.Method, asyncFrame.Method);
        }

        public override string ToString()
        {
            return $"[SM={this.AsyncCallId}; Method={this.MoveNextMethod}]";
        }
    }
}

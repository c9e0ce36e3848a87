using System.Collections.Generic;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
using PostSharp.VisualStudio.Debugging.Common.Stack;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    /// <summary>
    /// The instrumented part of a thread's call stack, bottom first: the woven frames the provider instrumented (with
    /// their breakpoints) and the frames of the woven asynchronous calls running on the thread.
    /// </summary>
    internal class InstrumentedThread
    {
        private readonly IInstrumentationProvider _provider;
        private readonly IRuntimeThread _thread;
        private List<InstrumentedFrame> _frames = new List<InstrumentedFrame>();

        public InstrumentedThread(IInstrumentationProvider provider, IRuntimeThread thread)
        {
            this._provider = provider;
            this._thread = thread;
        }

        public IReadOnlyList<InstrumentedFrame> Frames => this._frames;

        /// <summary>
        /// Brings the instrumented frames in line with the thread's state at a stop: binds each asynchronous call to the
        /// stack frame of its <c>MoveNext</c>, keeps the frames still on the stack, instruments the woven frames that came
        /// onto it, and releases (with their breakpoints) the frames that left it and the asynchronous calls that ended.
        /// </summary>
        public void Update(ref RuntimeThreadState threadState, bool stepOverAspects, bool justMyCode)
        {
            var stackFrames = threadState.StackFrames;
            var asyncFrames = threadState.AsyncFrames;

            for (var i = 0; i < asyncFrames.Length; i++)
            {
                for (var j = stackFrames.Length - 1; j >= 0; j--)
                {
                    if (stackFrames[j].Method != null && ReferenceEquals(stackFrames[j].Method, asyncFrames[i].MoveNextMethod))
                    {
                        asyncFrames[i].FrameBase = stackFrames[j].FrameBase;
                        asyncFrames[i].NativeOffset = stackFrames[j].NativeOffset;
                        asyncFrames[i].IlOffset = stackFrames[j].ILOffset;
                        break;
                    }
                }
            }

            var oldFrames = this._frames;
            var newFrames = new List<InstrumentedFrame>();

            foreach (var stackFrame in stackFrames)
            {
                var asyncIndex = FindAsyncFrame(asyncFrames, stackFrame.FrameBase);

                if (asyncIndex >= 0)
                {
                    if (this._provider.IsInstrumentable(asyncFrames[asyncIndex]))
                    {
                        var asyncFrame = this._provider.Instrument(asyncFrames[asyncIndex], stepOverAspects, justMyCode);

                        if (asyncFrame.Update(asyncFrames[asyncIndex]) == InstrumentedFrameUpdateResult.Expired)
                        {
                            this._provider.AsyncFrameManager.RemoveFrame(asyncFrame);
                            asyncFrame.Dispose();
                        }
                        else
                        {
                            newFrames.Add(asyncFrame);
                        }
                    }

                    continue;
                }

                var existing = FindStackFrame(oldFrames, stackFrame);

                if (existing != null)
                {
                    newFrames.Add(existing);
                }
                else if (this._provider.IsInstrumentable(stackFrame))
                {
                    newFrames.Add(this._provider.Instrument(this._thread, stackFrame, stepOverAspects, justMyCode));
                }
            }

            foreach (var oldFrame in oldFrames)
            {
                if (oldFrame is InstrumentedStackFrame && !newFrames.Contains(oldFrame))
                {
                    oldFrame.Dispose();
                }
            }

            this._frames = newFrames;
        }

        private static int FindAsyncFrame(AsyncFrame[] asyncFrames, long frameBase)
        {
            for (var i = 0; i < asyncFrames.Length; i++)
            {
                if (asyncFrames[i].FrameBase == frameBase)
                {
                    return i;
                }
            }

            return -1;
        }

        private static InstrumentedFrame FindStackFrame(List<InstrumentedFrame> frames, StackFrame stackFrame)
        {
            foreach (var frame in frames)
            {
                if (frame is InstrumentedStackFrame && frame.FrameBase == stackFrame.FrameBase && ReferenceEquals(frame.Method, stackFrame.Method))
                {
                    return frame;
                }
            }

            return null;
        }
    }
}

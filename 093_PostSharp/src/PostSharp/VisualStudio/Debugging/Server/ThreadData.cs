/*
 * Keeps, for each debugger thread, a stack of recorded CLR stack frames attached to the DkmThread
 * as a data item, and checks the live call stack against it. Callers push a frame with AddFrame
 * and pop it with RemoveFrame, which pops only when the live innermost frame has the same frame
 * base as the recorded top. GetNonInstrumentedFrames walks the live stack from outermost to
 * innermost against the recorded frames, trims the recorded frames past the first divergence and
 * hands back their breakpoints. IsCurrentFrameInstrumented and IsStepOverAspectsEnabled read the
 * recorded top, and inconsistent states are reported through ExceptionTracker rather than thrown.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// One instance per thread, created on demand by GetContext, holds that thread's recorded
    /// frames.
    /// </summary>
    internal class ThreadData : DkmDataItem
    {
        /// <summary>
        /// Recorded frames, oldest first, with the last entry as the top; PushFrame keeps FrameBase
        /// non-increasing from first to last.
        /// </summary>
        private List<FrameData> frames;

        public ThreadData()
        {
            frames = new List<FrameData>();
        }

        public static bool IsCurrentFrameInstrumented(DkmThread thread)
        {
            ThreadData context = GetContext(thread);

            if (!context.HasFrames())
                return false;

            var callStack = thread.GetCallStack(int.MaxValue);
            if (callStack.Count == 0)
                return false;

            var frame = callStack[0].InstructionAddress as DkmClrInstructionAddress;
            if (frame == null)
                return false;
            // True only when the live innermost frame matches the recorded top on both frame base
            // and method id; neither the IL offset nor the Instrumented flag is compared.
            return context.GetTopFrame().FrameBase == callStack[0].FrameBase
                    && context.GetTopFrame().Method == frame.MethodId;
        }

        public static DkmStackWalkFrame[] GetNonInstrumentedFrames(DkmThread thread, out List<DkmRuntimeInstructionBreakpoint> invalidatedBreakpoints)
        {
            ThreadData context = GetContext(thread);

            var callStack = thread.GetCallStack(int.MaxValue);
            var nonInstrumentedFrames = new List<DkmStackWalkFrame>();
            // Stays null unless some recorded frame is dropped, so callers must handle null.
            invalidatedBreakpoints = null;

            // i walks the live stack from its last index (outermost) down to 0 (innermost), so the
            // result lists frames outermost first; j is the next recorded frame to match, starting
            // at the oldest.
            for (int i = callStack.Count - 1, j = 0; i >= 0; --i)
            {
                var frame = callStack[i];
                var instrAddress = (frame.InstructionAddress as DkmClrInstructionAddress);
                if (instrAddress == null)
                    continue;

                var methodData = MethodData.GetMethodData(instrAddress);
                // Only frames whose method's first sequence point value is one of these two
                // markers are considered; any other frame is skipped without advancing j.
                if (methodData.FirstSequencePointValue != 0xFEEFE8 && methodData.FirstSequencePointValue != 0xFEEFED)
                    continue;

                if (j >= 0 && j < context.frames.Count)
                {
                    // check the frame is the same as the one currently being tracked
                    if (context.frames[j].FrameBase == frame.FrameBase
                        && context.frames[j].Method == instrAddress.MethodId)
                    {
                        // Same frame at the same IL offset is already recorded, so it is neither
                        // returned nor changed.
                        if (context.frames[j].ILOffset == instrAddress.ILOffset)
                        {
                            // a non-instrumented frame we're already tracking
                            j++;
                            continue;
                        }

                        // we have diverged from the frames that are currently being tracked
                        j++;
                        // Same frame at a different IL offset stays recorded with its old offset
                        // and is not returned, but every recorded frame after it is dropped. For
                        // example, with recorded frames [A, B, C] and live frames A, then B at a
                        // new offset, j becomes 2 and C is removed.
                        if (j < context.frames.Count)
                        {
                            invalidatedBreakpoints = new List<DkmRuntimeInstructionBreakpoint>();
                            for (int k = j; k < context.frames.Count; ++k)
                                if (context.frames[k].Instrumented)
                                    invalidatedBreakpoints.AddRange(context.frames[k].AssociatedBreakpoints);

                            // After this removal frames.Count equals j, so every later live frame
                            // falls through to the outer else branch and is returned.
                            context.RemoveFrames(context.frames.Count - j);
                        }
                    }
                    else
                    {
                        // a new frame further down the call stack
                        nonInstrumentedFrames.Add(frame);

                        // A different frame at position j is returned, and the recorded frames
                        // from j onward are dropped along with the breakpoints of the instrumented
                        // ones. For example, with recorded frames [A, B, C] and live frames A,
                        // then D, the result is D, and B and C are removed.
                        invalidatedBreakpoints = new List<DkmRuntimeInstructionBreakpoint>();
                        for (int k = j; k < context.frames.Count; ++k)
                            if (context.frames[k].Instrumented)
                                invalidatedBreakpoints.AddRange(context.frames[k].AssociatedBreakpoints);

                        context.RemoveFrames(context.frames.Count - j);
                    }
                }
                else
                {
                    // A live frame deeper than anything recorded is returned as is.
                    nonInstrumentedFrames.Add(frame);
                }
            }

            return nonInstrumentedFrames.ToArray();
        }

        /// <summary>
        /// Returns defaultValue when nothing is recorded; otherwise it returns the top record's
        /// flag or null.
        /// </summary>
        public static bool? IsStepOverAspectsEnabled(DkmThread thread, bool? defaultValue = null)
        {
            ThreadData context = GetContext(thread);

            if (!context.HasFrames())
                return defaultValue;

            var callStack = thread.GetCallStack(int.MaxValue);

            // find a non-aspect frame
            for (int i = 0; i < callStack.Count; ++i)
            {
                var frame = callStack[i];
                var instrAddress = (frame.InstructionAddress as DkmClrInstructionAddress);
                if (instrAddress == null)
                    continue;

                var methodData = MethodData.GetMethodData(instrAddress);
                // The scan uses the same marker filter as GetNonInstrumentedFrames, starting at
                // the innermost frame and deciding on the first frame that passes.
                if (methodData.FirstSequencePointValue != 0xFEEFE8 && methodData.FirstSequencePointValue != 0xFEEFED)
                    continue;

                // we're interested in the instrumented frame only
                if (context.frames[context.frames.Count - 1].FrameBase == frame.FrameBase)
                    return context.frames[context.frames.Count - 1].StepOverAspects;
                // The first qualifying live frame is not the recorded top, so the answer is
                // unknown.
                return null;
            }

            // no non-instrumented user code
            return null;
        }

        public static void AddFrame(DkmStackWalkFrame frame, bool instrumented, bool stepOverAspects, List<DkmRuntimeInstructionBreakpoint> associatedBreakpoints)
        {
            ThreadData context = GetContext(frame.Thread);
            // PushFrame may refuse the frame; see the frame base check there.
            context.PushFrame(frame, instrumented, stepOverAspects, associatedBreakpoints);
        }

        public static void RemoveFrame(DkmStackWalkFrame frame)
        {
            ThreadData context = GetContext(frame.Thread);
            // The live innermost frame is compared with the recorded top; the frame argument
            // appears only in the reports.
            var callStack = frame.Thread.GetCallStack(int.MaxValue);

            // With nothing recorded, the code reports the live top (if there is one) and the frame
            // being removed, then returns with no change.
            if (!context.HasFrames())
            {
                if (callStack.Count > 0)
                {
                    ExceptionTracker.TrackCustom(true, true, 
                        Tuple.Create("CurrentTopFrameBase", callStack[0].FrameBase.ToString()),
                        Tuple.Create("CurrentTopFrameSize", callStack[0].FrameSize.ToString()),
                        Tuple.Create("RemovingFrameBase", frame.FrameBase.ToString()),
                        Tuple.Create("RemovingFrameSize", frame.FrameSize.ToString()));
                }
                else
                {
                    ExceptionTracker.TrackCustom(true, true, 
                        Tuple.Create("RemovingFrameBase", frame.FrameBase.ToString()),
                        Tuple.Create("RemovingFrameSize", frame.FrameSize.ToString()));
                }

                return;
            }

            var topFrame = context.GetTopFrame();

            // When the live top and the recorded top differ, the code reports both along with a
            // dump of every recorded frame and leaves the stack unchanged.
            if (callStack[0].FrameBase != topFrame.FrameBase)
            {
                if (callStack.Count > 0)
                {
                    ExceptionTracker.TrackCustom(true, true, 
                        Tuple.Create("CurrentTopFrameBase", callStack[0].FrameBase.ToString()),
                        Tuple.Create("CurrentTopFrameSize", callStack[0].FrameSize.ToString()),
                        Tuple.Create("RemovingFrameBase", frame.FrameBase.ToString()),
                        Tuple.Create("RemovingFrameSize", frame.FrameSize.ToString()), 
                        Tuple.Create("InstrumentedFrames", GetDebugString(context)));
                }
                else
                {
                    ExceptionTracker.TrackCustom(true, true, 
                        Tuple.Create("RemovingFrameBase", frame.FrameBase.ToString()),
                        Tuple.Create("RemovingFrameSize", frame.FrameSize.ToString()), 
                        Tuple.Create("InstrumentedFrames", GetDebugString(context)));
                }
            }
            else
            {
                context.RemoveFrames(1);
            }
        }

        public static string GetDebugString(DkmThread thread)
        {
            // Reads the data item without creating one, so a thread that was never tracked yields
            // the null placeholder.
            return GetDebugString(thread.GetDataItem<ThreadData>());
        }

        private static string GetDebugString(ThreadData data)
        {
            if (data == null)
            {
                return "(null ThreadData)";
            }
            else
            {
                // Each recorded frame becomes one group and the groups are joined with semicolons;
                // method ids and breakpoints are left out.
                return string.Join(";", data.frames.Select(x => string.Format("(Base:{0};ILOffset:{1};Instr:{2};SOA:{3}]", x.FrameBase, x.ILOffset, x.Instrumented, x.StepOverAspects)));
            }
        }

        /// <summary>
        /// Attaches a new ThreadData on first use and reads it back after SetDataItem, so the
        /// object returned is the one the thread actually holds.
        /// </summary>
        private static ThreadData GetContext(DkmThread thread)
        {
            var data = thread.GetDataItem<ThreadData>();
            if (data == null)
            {
                thread.SetDataItem(DkmDataCreationDisposition.CreateNew, new ThreadData());
                data = thread.GetDataItem<ThreadData>();
            }
            return data;
        }

        private void PushFrame(DkmStackWalkFrame frame, bool instrumented, bool stepOverAspects, List<DkmRuntimeInstructionBreakpoint> instrumentedBreakpoints)
        {
            // A frame whose base lies above the current top's is reported and not added. For
            // example, with a top base of 1000, a frame at 1200 is refused, while one at 1000 or
            // 900 is pushed.
            if (HasFrames() && frame.FrameBase > GetTopFrame().FrameBase)
            {
                ExceptionTracker.TrackCustom(true, true, 
                    Tuple.Create("FrameBase", frame.FrameBase.ToString()),
                    Tuple.Create("FrameSize", frame.FrameSize.ToString()), 
                    Tuple.Create("OtherFrames", GetDebugString(this)));
                return;
            }
            frames.Add(new FrameData(frame, instrumented, stepOverAspects, instrumentedBreakpoints));
        }

        private bool HasFrames()
        {
            return frames.Count > 0;
        }

        private FrameData GetTopFrame()
        {
            // Public callers check HasFrames before reaching this.
            if (frames.Count == 0)
                throw new InvalidOperationException("Unable to obtain the top frame - there are no frames available.");
            return frames[frames.Count - 1];
        }

        private void RemoveFrames(int count)
        {
            // Frames are removed from the end, the most recently pushed first; a count of zero
            // changes nothing.
            if (frames.Count < count)
                throw new InvalidOperationException("Removing more frames than currently available.");
            frames.RemoveRange(frames.Count - count, count);
        }

        /// <summary>
        /// Snapshot of a frame taken at push time; the live frame's later IL offset is not
        /// reflected here, and GetNonInstrumentedFrames treats that difference as divergence.
        /// </summary>
        private class FrameData
        {
            public DkmClrMethodId Method { get; private set; }
            public uint ILOffset { get; private set; }
            public ulong FrameBase { get; private set; }
            public bool Instrumented { get; private set; }
            public bool StepOverAspects { get; private set; }
            public List<DkmRuntimeInstructionBreakpoint> AssociatedBreakpoints { get; private set; }

            public FrameData(DkmStackWalkFrame frame, bool instrumented, bool stepOverAspects, List<DkmRuntimeInstructionBreakpoint> associatedBreakpoints)
            {
                // Only CLR instruction addresses are accepted, so AddFrame must be given managed
                // frames or this constructor throws.
                var instrAddress = frame.InstructionAddress as DkmClrInstructionAddress;
                if (instrAddress == null)
                    throw new ArgumentException("Frame is expected to gave DkmClrInstructionAddress address.");

                ILOffset = instrAddress.ILOffset;
                Method = instrAddress.MethodId;
                FrameBase = frame.FrameBase;
                Instrumented = instrumented;
                StepOverAspects = stepOverAspects;
                // The list is stored by reference, not copied; GetNonInstrumentedFrames hands its
                // contents back when this frame is dropped.
                AssociatedBreakpoints = associatedBreakpoints;
            }
        }
    }
}

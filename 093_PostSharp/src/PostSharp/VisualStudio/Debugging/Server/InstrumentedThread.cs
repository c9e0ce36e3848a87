/*
 * Keeps, for each debugger thread, a record of the managed frames that have been instrumented and
 * of the instruction breakpoints set for them. The record is stored as a data item on the
 * DkmThread and is created on first use by GetContext. Frames are held both in a list ordered
 * bottom to top and in a dictionary keyed by FrameAddress, and PushFrame and RemoveFrames change
 * the two together. Update reconciles the list with a fresh call stack and returns the frames of
 * marker methods that have no record; AddFrame and RemoveFrame push and pop records. SetBreakpoint
 * and GetCurrentBreakpointInstance share one runtime breakpoint per instruction address and tie
 * per-frame instances to recorded frames.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Native;
using Microsoft.VisualStudio.Debugger.Stepping;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;

namespace PostSharp.VisualStudio.Debugging.Server
{
    /// <summary>
    /// Deriving from DkmDataItem lets an instance be attached with SetDataItem and read back with
    /// GetDataItem. Each thread gets its own instance, so frames and breakpoints are never shared
    /// between threads.
    /// </summary>
    class InstrumentedThread : DkmDataItem
    {
        /// <summary>
        /// Index 0 is the bottom-most recorded frame and the last element is the top one. Update
        /// walks this list in step with the call stack, starting from the bottom.
        /// </summary>
        private List<InstrumentedFrame> frames;
        /// <summary>
        /// Holds the same frames as the list. A key is computed from a frame when it is added, so
        /// the entry must be removed before the frame's Address changes and added again afterwards,
        /// as Update does.
        /// </summary>
        private Dictionary<FrameAddress, InstrumentedFrame> frameLookup;
        /// <summary>
        /// Holds one shared InstrumentedBreakpoint per instruction address; the instances for
        /// individual frames are created from it.
        /// </summary>
        private Dictionary<InstructionAddress, InstrumentedBreakpoint> breakpoints;

        /// <summary>
        /// Starts with no frames and no breakpoints; GetContext creates it the first time a thread
        /// is queried.
        /// </summary>
        public InstrumentedThread()
        {
            this.frames = new List<InstrumentedFrame>();
            this.frameLookup = new Dictionary<FrameAddress, InstrumentedFrame>();
            this.breakpoints = new Dictionary<InstructionAddress, InstrumentedBreakpoint>();
        }

        #region Internal static utilities
        /// <summary>
        /// Compares the first element of the stack walk with the recorded top frame by frame base
        /// and method only, ignoring offsets.
        /// </summary>
        public static bool IsCurrentFrameInstrumented(DkmThread thread)
        {
            // GetContext creates an empty context if none exists, so the first call on a thread
            // returns false at the next check.
            var context = GetContext(thread);

            // Not instrumented yet.
            if (!context.HasFrames()) return false;

            // No frame on the call stack.
            var callStack = thread.GetCallStack(int.MaxValue);
            if (callStack.Length == 0) return false;

            // Non-CLR top frame.
            var address = callStack[0].InstructionAddress as DkmClrInstructionAddress;
            // A native frame on top cannot match the recorded top frame, whatever frames lie below
            // it.
            if (address == null) return false;

            // The method on top of the stack is not the same the one that we assumed is on top of the stack.
            return
                context.GetTopFrame().FrameBase == callStack[0].FrameBase &&
                context.GetTopFrame().MethodId == address.MethodId;
        }

        /// <summary>
        /// Walks the recorded frames and the CLR frames of the stack together from the bottom, with
        /// frameIndex pointing at the record expected to match next. A match on frame base and
        /// method id with equal offsets advances the index. A match with changed offsets updates
        /// that record's address and drops every record above it. Marker frames with no matching
        /// record are returned, bottom first.
        /// </summary>
        public static void Update(DkmThread thread, out DkmStackWalkFrame[] notInstrumentedFrames)
        {
            var context = GetContext(thread);

            var callStack = thread.GetCallStack(int.MaxValue);
            // Frames are appended in visiting order, so the output lists the bottom frame first.
            var newFrames = new List<DkmStackWalkFrame>();

            // Iterate call stack in the opposite way because we register frames from the bottom to the top.
            int frameIndex = 0; // Index of the iterated frame in the instrumented call stack

            // callStack[0] is the top frame, as elsewhere in this class, so counting down visits
            // the bottom first, in the same order as frames. Example: records [A,B,C] and stack A,
            // B at a new IL offset, then D, a marker method. A is stable and the index becomes 1;
            // B moves and C is dropped, leaving [A,B]; D finds no record and is returned.
            for (int i = callStack.Length - 1; i >= 0; i--)
            {
                var rawFrame = callStack[i];
                var frameAddress = rawFrame.InstructionAddress as DkmClrInstructionAddress;

                // Do not process non-CLR frames.
                if (frameAddress == null)
                {
                    // Native frames leave frameIndex untouched, so they neither match nor
                    // invalidate records.
                    continue;
                }

                // The value is nullable, and null equals neither marker, so such frames take the
                // general path below.
                int? firstSequencePoint = MethodData.GetMethodData(frameAddress).FirstSequencePointValue;
                // Only frames whose first sequence point is one of these two values can be
                // reported as new.
                if (firstSequencePoint == 0xFEEFE8 ||
                    firstSequencePoint == 0xFEEFED)
                {
                    // There might be another method below, we do not want to loop continuously.
                    if (frameIndex >= 0 && frameIndex < context.frames.Count)
                    {
                        // Frame base and method id identify a record; the offsets are compared
                        // separately to tell a stable frame from a moved one.
                        if (context.frames[frameIndex].FrameBase == rawFrame.FrameBase &&
                            context.frames[frameIndex].MethodId == frameAddress.MethodId)
                        {
                            // Same IL and Native offset: OK, continue the loop.
                            if (context.frames[frameIndex].ILOffset == frameAddress.ILOffset &&
                                context.frames[frameIndex].NativeOffset == frameAddress.NativeOffset)
                            {
                                // Same position: the record is kept unchanged and matching moves
                                // on to the next record.
                                frameIndex++;
                                DkmLog.Info("Stable frame {0}.", DkmLog.Format(rawFrame));
                                continue;
                            }
                            else
                            {
                                // NOTE: This is a black magic SOS where we must remove the frame from the collection by hand
                                //       because we inspect non-managed frames (which always goes from the bottom).
                                DkmLog.Info("Moved frame {0} to {1}.",
                                    DkmLog.Format(context.frames[frameIndex]), DkmLog.Format(frameAddress));

                                // To correctly calculate hash code, we must remove the item from the lookup.
                                context.frameLookup.Remove(new FrameAddress(context.frames[frameIndex]));
                                // Only Address is replaced, so the record keeps its flags,
                                // breakpoints and MethodData; MethodData stays valid because the
                                // method id matched.
                                context.frames[frameIndex].Address = frameAddress;
                                // Re-adds the record under the key computed from its new address.
                                context.frameLookup.Add(new FrameAddress(context.frames[frameIndex]), context.frames[frameIndex]);

                                frameIndex++;

                                // Remove other remaining frames.
                                if (frameIndex >= context.frames.Count)
                                    continue;

                                // Records above a moved frame no longer match this stack.
                                // Disposing one disposes its associated breakpoint instances
                                // before it is dropped.
                                for (int j = frameIndex; j < context.frames.Count; j++)
                                {
                                    DkmLog.Info("Invalid frame {0}.", DkmLog.Format(context.frames[j]));
                                    context.frames[j].Dispose();
                                }

                                // RemoveFrames removes records from the top, so Count - frameIndex
                                // leaves exactly frameIndex of them; with 5 records and frameIndex
                                // 2, it removes 3.
                                context.RemoveFrames(context.frames.Count - frameIndex);
                                continue;
                            }
                        }
                        else
                        {
                            // The record at the expected position belongs to another frame or
                            // method, so it and every record above it are discarded.
                            for (int j = frameIndex; j < context.frames.Count; j++)
                            {
                                DkmLog.Info("Invalid frame {0}.", DkmLog.Format(context.frames[j]));
                                context.frames[j].Dispose();
                            }

                            // The list now ends at frameIndex, so every later marker frame falls
                            // to the final else branch and is reported as well.
                            newFrames.Add(rawFrame);
                            DkmLog.Info("New frame {0}.", DkmLog.Format(rawFrame));

                            context.RemoveFrames(context.frames.Count - frameIndex);
                            continue;
                        }
                    }
                    else
                    {
                        // No record is left to compare against, so the frame is reported.
                        newFrames.Add(rawFrame);
                        DkmLog.Info("New frame {0}.", DkmLog.Format(rawFrame));
                        continue;
                    }
                }

                // A non-marker CLR frame is compared only with the record at frameIndex. When they
                // differ, both the records and the index stay as they are, and the frame is not
                // reported.
                if (frameIndex >= 0 && frameIndex < context.frames.Count)
                {
                    // NOTE: Compare by MethodId is a lot faster than MethodFull name and equally accurate.
                    if (context.frames[frameIndex].FrameBase == rawFrame.FrameBase &&
                        context.frames[frameIndex].MethodId == frameAddress.MethodId)
                    {
                        // Same IL and Native offset: OK, continue the loop.
                        if (context.frames[frameIndex].ILOffset == frameAddress.ILOffset &&
                            context.frames[frameIndex].NativeOffset == frameAddress.NativeOffset)
                        {
                            frameIndex++;
                            DkmLog.Info("Stable frame {0}.", DkmLog.Format(rawFrame));
                        }
                        else
                        {
                            // NOTE: This is a black magic SOS where we must remove the frame from the collection by hand
                            //       because we inspect non-managed frames (which always goes from the bottom).
                            DkmLog.Info("Moved frame {0} to {1}.",
                                DkmLog.Format(context.frames[frameIndex]), DkmLog.Format(frameAddress));

                            // To correctly calculate hash code, we must remove the item from the lookup.
                            context.frameLookup.Remove(new FrameAddress(context.frames[frameIndex]));
                            // Same move as in the marker branch: the key is removed first, the
                            // address is replaced, and the record is indexed again.
                            context.frames[frameIndex].Address = frameAddress;
                            context.frameLookup.Add(new FrameAddress(context.frames[frameIndex]), context.frames[frameIndex]);

                            frameIndex++;

                            // Remove other remaining frames.
                            if (frameIndex < context.frames.Count)
                            {
                                // Records above the moved one are disposed and removed, just as in
                                // the marker branch.
                                for (int j = frameIndex; j < context.frames.Count; j++)
                                {
                                    DkmLog.Info("Invalid frame {0}.", DkmLog.Format(context.frames[j]));
                                    context.frames[j].Dispose();
                                }

                                context.RemoveFrames(context.frames.Count - frameIndex);
                            }
                        }
                    }
                }
            }

            // The array is empty when every marker frame already had a matching record.
            notInstrumentedFrames = newFrames.ToArray();
        }

        /// <summary>
        /// Returns defaultValue only when nothing is recorded. Otherwise the result depends on the
        /// topmost CLR frame whose method has a marker value: the top record's StepOverAspects when
        /// their frame bases are equal, and null in every other case.
        /// </summary>
        public static bool? IsStepOverAspectsEnabled(DkmThread thread, bool? defaultValue = null)
        {
            var context = GetContext(thread);

            // Not instrumented yet.
            if (!context.HasFrames()) return defaultValue;

            var callStack = thread.GetCallStack(int.MaxValue);

            // Starts from callStack[0], so the marker frame nearest the top is found first.
            foreach (var rawFrame in callStack)
            {
                var address = rawFrame.InstructionAddress as DkmClrInstructionAddress;
                if (address == null) continue;

                int? firstSequencePoint = MethodData.GetMethodData(address).FirstSequencePointValue;
                if (firstSequencePoint != 0xFEEFE8 &&
                    firstSequencePoint != 0xFEEFED)
                    continue;

                // If the top frame does not match, this frame is either way it's not instrumented
                if (context.frames[context.frames.Count - 1].FrameBase == rawFrame.FrameBase)
                {
                    return context.frames[context.frames.Count - 1].StepOverAspects;
                }

                // Only the first marker frame is examined; deeper ones are never compared.
                return null;
            }

            return null;
        }

        /// <summary>
        /// The InstrumentedFrame constructor throws ArgumentException for a non-CLR address.
        /// PushFrame uses Dictionary.Add, which throws if an equal FrameAddress is already
        /// recorded.
        /// </summary>
        public static InstrumentedFrame AddFrame(DkmStackWalkFrame frame, uint depth)
        {
            var context = GetContext(frame.Thread);

            // Frame should be instrumented
            var instrumentedFrame = new InstrumentedFrame(frame, depth);
            
            DkmLog.Info("Adding frame {0}.", DkmLog.Format(instrumentedFrame));

            // The new record becomes the top, so it is assumed to sit above every frame already
            // recorded.
            context.PushFrame(instrumentedFrame);
            return instrumentedFrame;    
        }

        /// <summary>
        /// Pops the top record when its frame base equals that of the current top stack frame. The
        /// argument supplies the thread and the diagnostic values; it does not choose which record
        /// is removed. Each error case logs, reports to ExceptionTracker and returns with the
        /// records unchanged.
        /// </summary>
        public static void RemoveFrame(DkmStackWalkFrame frame)
        {
            var context = GetContext(frame.Thread);
            var callStack = frame.Thread.GetCallStack(int.MaxValue);

            // We removed the last frame -> error
            if (!context.HasFrames())
            {
                // This should happen only when the call stack is not empty.
                if (callStack.Length != 0)
                {
                    DkmLog.Info("Error when removing frame {0} - no instrumented frame.", DkmLog.Format(frame));
                    // Sends the frame bases and sizes as name/value pairs to help tell a missed
                    // push from an extra pop.
                    ExceptionTracker.TrackCustom(true, true,
                        new[]
                        {
                            Tuple.Create("CurrentTopFrameBase", callStack[0].FrameBase.ToString()),
                            Tuple.Create("CurrentTopFrameSize", callStack[0].FrameSize.ToString()),
                            Tuple.Create("RemovingFrameBase", frame.FrameBase.ToString()),
                            Tuple.Create("RemovingFrameSize", frame.FrameSize.ToString())
                        });
                }
                else
                {
                    DkmLog.Info("Error when removing frame {0} - no instrumented frame and no frame on the call stack.",
                        DkmLog.Format(frame));
                    ExceptionTracker.TrackCustom(true, true,
                        new[]
                        {
                            Tuple.Create("RemovingFrameBase", frame.FrameBase.ToString()),
                            Tuple.Create("RemovingFrameSize", frame.FrameSize.ToString())
                        });
                }

                return;
            }

            // Top frame is not the same as the one we are removing
            var topFrame = context.GetTopFrame();

            // Only frame bases are compared here; the method id and the offsets are not checked.
            if (callStack.Length != 0 && callStack[0].FrameBase != topFrame.FrameBase)
            {
                DkmLog.Info("Error when removing frame {0} - top frame does not match.",
                    DkmLog.Format(frame));
                DkmLog.Info("Instrumented frames:\n{0}", GetDebugString(context));
                ExceptionTracker.TrackCustom(true, true,
                    new[]
                    {
                        Tuple.Create("CurrentTopFrameBase", callStack[0].FrameBase.ToString()),
                        Tuple.Create("CurrentTopFrameSize", callStack[0].FrameSize.ToString()),
                        Tuple.Create("RemovingFrameBase", frame.FrameBase.ToString()),
                        Tuple.Create("RemovingFrameSize", frame.FrameSize.ToString()),
                        Tuple.Create("InstrumentedFrames", GetDebugString(context))
                    });
                return;
            }

            // This case is reached only when records exist and the stack is empty, because a
            // non-empty stack was already handled above.
            if (callStack.Length == 0)
            {
                DkmLog.Info("Error when removing frame {0} - call stack is empty.",
                    DkmLog.Format(frame));
                DkmLog.Info("Instrumented frames:\n{0}", GetDebugString(context));
                ExceptionTracker.TrackCustom(true, true, new[]
                {
                    Tuple.Create("RemovingFrameBase", frame.FrameBase.ToString()),
                    Tuple.Create("RemovingFrameSize", frame.FrameSize.ToString()),
                    Tuple.Create("InstrumentedFrames", GetDebugString(context))
                });
                return;
            }

            // This should be a normal case of stepped out/returned from a method.
            context.RemoveFrames(1);
        }
        
        /// <summary>
        /// Returns null for a non-CLR address, for non-user code when UserCodeOnly is set, or when
        /// enabling fails. Otherwise it reuses or creates the shared breakpoint for the address and
        /// returns an instance bound to targetFrame or to the nearest recorded frame.
        /// </summary>
        public static InstrumentedBreakpointInstance SetBreakpoint(DkmInstructionAddress address, DkmThread thread,
            BreakpointKind kind, DkmStepper stepper, InstrumentedFrame targetFrame = null,
            InstrumentedBreakpointFlags flags = InstrumentedBreakpointFlags.None)
        {
            // Check if the breakpoint is set in the managed code.
            var address1 = address as DkmClrInstructionAddress;
            if (address1 == null)
            {
                DkmLog.Info("Cannot set a instrumentation breakpoint in unmanaged code.");
                return null;
            }

            // Check user-code breakpoint
            if ((flags & InstrumentedBreakpointFlags.UserCodeOnly) != 0 && !address.IsUserCode())
            {
                DkmLog.Info("Cannot set a instrumentation breakpoint on {0} because it is non-user code.",
                    DkmLog.Format(address));
                return null;
            }

            var context = GetContext(thread);
            InstrumentedBreakpoint instrumentedBreakpoint;
            // The dictionary key is built from the CLR address, so all requests for the same
            // instruction share one runtime breakpoint.
            var instructionAddress = new InstructionAddress(address1);

            if (!context.breakpoints.TryGetValue(instructionAddress, out instrumentedBreakpoint))
            {
                // Reached only for the first request at this address; later requests skip creation
                // and enabling.
                DkmLog.Info("Setting instrumentation breakpoint of kind {1} on {0}.", DkmLog.Format(address), kind);

                // No breakpoint -> create runtime breakpoint
                var runtimeBreakpoint = DkmRuntimeInstructionBreakpoint.Create(
                    StepperDebuggerService.SourceId, thread, address,
                    false, null);
                instrumentedBreakpoint = new InstrumentedBreakpoint(runtimeBreakpoint);
                // Attaching the wrapper as a data item lets code that holds the runtime breakpoint
                // find it again.
                runtimeBreakpoint.SetDataItem(DkmDataCreationDisposition.CreateNew, instrumentedBreakpoint);
                // The entry is recorded before Enable is called.
                context.breakpoints.Add(instructionAddress, instrumentedBreakpoint);

                // Enable it
                try
                {
                    // Enable can throw DkmException; the breakpoint is then closed and null is
                    // returned.
                    runtimeBreakpoint.Enable();
                }
                catch (DkmException ex)
                {
                    runtimeBreakpoint.Close();
                    DkmLog.Info("Cannot set instrumentation breakpoint of kind {1} on {0}: {2}.",
                        DkmLog.Format(address), kind, ex.Code);
                    return null;
                }
            }

            if (targetFrame == null)
            {
                // Find instrumented method (most of the time this should be top frame)
                var callStack = thread.GetCallStack(int.MaxValue);
                // Walks from the top, so the recorded frame nearest the top of the stack is
                // chosen.
                for (int i = 0; i < callStack.Length; i++)
                {
                    targetFrame = context.GetInstrumentedFrame(callStack[i]);
                    if (targetFrame != null)
                        break;
                }
            }

            // Unlike the earlier checks, which return null, a missing recorded frame throws.
            if (targetFrame == null)
            {
                // There is an error, throw an exception
                throw new InvalidOperationException("No instrumented frame when adding instrumentation breakpoint.");
            }

            // Each instance ties the shared breakpoint to one frame, stepper, kind and set of
            // flags.
            return instrumentedBreakpoint.CreateInstance(targetFrame, stepper, kind, flags);
        }

        /// <summary>
        /// Maps a hit runtime breakpoint back to its per-frame instance by looking up the shared
        /// breakpoint by address. It then walks the stack from the top and returns the instance of
        /// the first recorded frame that has one, or null.
        /// </summary>
        public static InstrumentedBreakpointInstance GetCurrentBreakpointInstance(DkmRuntimeInstructionBreakpoint realBreakpoint)
        {
            if (realBreakpoint.Thread == null)
            {
                throw new ArgumentException("Breakpoint is not assigned to a single thread.");
            }

            // Despite its name, this variable holds the InstrumentedThread context, not the
            // DkmThread.
            var thread = GetContext(realBreakpoint.Thread);
            var realAddress = realBreakpoint.InstructionAddress as DkmClrInstructionAddress;
            var callStack = realBreakpoint.Thread.GetCallStack(int.MaxValue);

            var instructionAddress = new InstructionAddress(realAddress);

            InstrumentedBreakpoint instrumentedBreakpoint;
            // A breakpoint not created through SetBreakpoint on this thread is not in the map, so
            // null is returned.
            if (!thread.breakpoints.TryGetValue(instructionAddress, out instrumentedBreakpoint))
            {
                return null;
            }
            
            for (int i = 0; i < callStack.Length; i++)
            {
                var frame = thread.GetInstrumentedFrame(callStack[i]);
                if (frame != null)
                {
                    var instance = instrumentedBreakpoint.GetInstance(frame);
                    if (instance != null)
                    {
                        return instance;
                    }
                }
            }

            return null;
        }
        #endregion

        #region Context utilities

        /// <summary>
        /// Lets the public methods pair a stack-walk frame with its record; non-CLR frames and
        /// frames with no recorded key give null.
        /// </summary>
        private InstrumentedFrame GetInstrumentedFrame(DkmStackWalkFrame stackFrame)
        {
            // Allow aggregation of a frame if it is complete and it is a CLR frame.
            var clrAddress = stackFrame.InstructionAddress as DkmClrInstructionAddress;

            if (clrAddress == null)
                return null;

            InstrumentedFrame frame;
            if (this.frameLookup.TryGetValue(new FrameAddress(stackFrame), out frame))
            {
                return frame;
            }

            return null;
        }

        #endregion

        #region Data utilities

        /// <summary>
        /// Reads the data item directly instead of calling GetContext, so logging never creates a
        /// context.
        /// </summary>
        public static string GetDebugString(DkmThread thread)
        {
            return GetDebugString(thread.GetDataItem<InstrumentedThread>());
        }

        private static string GetDebugString(InstrumentedThread data)
        {
            if (data == null)
                return "(null ThreadData)";

            // Produces one bracketed entry per record, bottom first, joined by "; "; Instr and SOA
            // stand for Instrumented and StepOverAspects.
            return string.Join("; ", data.frames.Select(
                x => string.Format("[Base:{0}; ILOffset:{1}; NativeOffset:{2}; Instr:{3}; SOA:{4}]",
                x.FrameBase, x.ILOffset, x.NativeOffset, x.Instrumented, x.StepOverAspects)));
        }

        /// <summary>
        /// Creates the context lazily. The item is read again after SetDataItem, so the returned
        /// object is the one actually attached to the thread.
        /// </summary>
        private static InstrumentedThread GetContext(DkmThread thread)
        {
            var context = thread.GetDataItem<InstrumentedThread>();
            if (context == null)
            {
                thread.SetDataItem(DkmDataCreationDisposition.CreateNew, new InstrumentedThread());
                context = thread.GetDataItem<InstrumentedThread>();
            }

            return context;
        }

        /// <summary>
        /// Adding to both collections here keeps the list and the lookup in step.
        /// </summary>
        private void PushFrame(InstrumentedFrame frame)
        {
            this.frames.Add(frame);
            this.frameLookup.Add(new FrameAddress(frame), frame);
        }

        private bool HasFrames()
        {
            return frames.Count > 0;
        }

        /// <summary>
        /// Throws on an empty list, so the public methods call HasFrames first.
        /// </summary>
        private InstrumentedFrame GetTopFrame()
        {
            if (frames.Count == 0)
                throw new InvalidOperationException("Unable to obtain the top frame - there are no frames available.");
            return frames[frames.Count - 1];
        }
        
        /// <summary>
        /// Removes the top count records; a count of 0 changes nothing. A count larger than Count
        /// throws before anything is removed. Example: with 4 records and count 2, keys 3 and 2 are
        /// removed, then RemoveRange(2, 2).
        /// </summary>
        private void RemoveFrames(int count)
        {
            if (this.frames.Count < count)
                throw new InvalidOperationException("Removing more frames than currently available.");

            for (int i = frames.Count - 1; i >= frames.Count - count; i--)
            {
                // Lookup keys are removed while the records can still be reached through the list;
                // RemoveRange comes after.
                this.frameLookup.Remove(new FrameAddress(frames[i]));
            }

            this.frames.RemoveRange(frames.Count - count, count);
        }
        #endregion
    }
}

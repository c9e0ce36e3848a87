/*
 * Decides which stack frames need stepping instrumentation and arms breakpoints for them. For a
 * synchronous frame it builds an InstrumentedStackFrame and gets thread-limited breakpoints from
 * the shared BreakpointManager. For an async frame it asks AsyncFrameManager for a tracked frame
 * keyed by async call id, and arms global breakpoints only the first time that call id is seen.
 * Each armed breakpoint instance is recorded on its frame, so disposing the frame releases them.
 */
using System.Diagnostics;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.Diagnostics;
using RuntimeThread = PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces.IRuntimeThread;
using StackFrame = PostSharp.VisualStudio.Debugging.Common.Stack.StackFrame;

namespace PostSharp.VisualStudio.Debugging.Server.Instrumentation
{
    internal class InstrumentationProvider : IInstrumentationProvider
    {
        public PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces.IRuntimeInstance RuntimeInstance { get; }

        public InstrumentedThreadManager ThreadManager { get; }

        public InstrumentedBreakpointManager BreakpointManager { get; }

        public InstrumentedAsyncFrameManager AsyncFrameManager { get; }

        /// <summary>
        /// One provider exists per runtime instance, so the three managers, and every breakpoint
        /// and async frame they hold, are scoped to that runtime instance. RuntimeInstance is
        /// assigned before the thread manager is built, because that manager is handed this
        /// provider.
        /// </summary>
        public InstrumentationProvider(PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces.IRuntimeInstance runtimeInstance)
        {
            this.RuntimeInstance = runtimeInstance;
            this.ThreadManager = new InstrumentedThreadManager(this);
            this.AsyncFrameManager = new InstrumentedAsyncFrameManager();
            this.BreakpointManager = new InstrumentedBreakpointManager();
        }

        /// <summary>
        /// A frame qualifies only if its method has a non-hidden sequence point and either that
        /// point is a trampoline (with or without finally) or the method is marked ForceStepOver.
        /// Async kick-off methods are always rejected.
        /// </summary>
        public bool IsInstrumentable(StackFrame stackFrame)
        {
            if (stackFrame.Method == null)
            {
                return false;
            }

            if (stackFrame.Method.IsAsyncKickOffMethod)
            {
                return false;
            }

            DebuggerStepOverAspectBehavior? behavior = stackFrame.Method?.StepOverAspectBehavior;
            PostSharp.VisualStudio.Debugging.Common.Reflection.SequencePoint? firstNonHiddenSequencePoint = stackFrame.Method?.SequencePoints.FindFirstNonHiddenSequencePoint();

            return firstNonHiddenSequencePoint != null && (firstNonHiddenSequencePoint.Value.IsTrampolineWithFinally() || firstNonHiddenSequencePoint.Value.IsTrampoline() || behavior == DebuggerStepOverAspectBehavior.ForceStepOver);
        }

        /// <summary>
        /// Every async frame is accepted here. The filtering happens in Instrument, which arms
        /// breakpoints only when MoveNext's first non-hidden point is a trampoline with finally.
        /// </summary>
        public bool IsInstrumentable(PostSharp.VisualStudio.Debugging.Common.Stack.AsyncFrame asyncFrame)
        {
            return true;
        }

        /// <summary>
        /// The method must have a non-hidden sequence point, which IsInstrumentable checks, because
        /// .Value below throws on null. Breakpoints here are thread-limited and keyed by IL offset,
        /// so the native offset is passed as -1. A non-trampoline method gets no breakpoints, but
        /// its frame is still returned with StepOverAspects set.
        /// </summary>
        public InstrumentedStackFrame Instrument(RuntimeThread thread, StackFrame stackFrame, bool stepOverAspectsEnabled, bool justMyCodeEnabled)
        {
            var instrumentedFrame = new InstrumentedStackFrame(stackFrame);
            var firstNonHiddenSequencePoint = instrumentedFrame.Method.SequencePoints.FindFirstNonHiddenSequencePoint();

            if (firstNonHiddenSequencePoint.Value.IsTrampolineWithFinally() || firstNonHiddenSequencePoint.Value.IsTrampoline())
            {
                // The exit breakpoint sits on the method's marker sequence point. A method without
                // that point gets no exit breakpoint.
                PostSharp.VisualStudio.Debugging.Common.Reflection.SequencePoint? exit = instrumentedFrame.Method.SequencePoints.FindSequencePoint(0xFEEFE9);
                // FEEFE9 = aspect (FeeFee)

                if (exit != null)
                {
                    var method = instrumentedFrame.Method;

                    this.BreakpointManager.Get(thread, method.DeclaringModule.RuntimeModuleInstance, method.Id, -1, exit.Value.Offset)
                        .CreateInstance(instrumentedFrame, BreakpointKind.Exit);
                }

                // The target breakpoint goes on the first non-hidden point of the trampoline's
                // target method. A null TargetMethod yields null through ?. and skips it.
                PostSharp.VisualStudio.Debugging.Common.Reflection.SequencePoint? moveNext = instrumentedFrame.Method.TargetMethod?.SequencePoints.FindFirstNonHiddenSequencePoint();

                if (moveNext != null)
                {
                    var method = instrumentedFrame.Method.TargetMethod;

                    this.BreakpointManager.Get(thread, method.DeclaringModule.RuntimeModuleInstance, method.Id, -1, moveNext.Value.Offset)
                        .CreateInstance(instrumentedFrame, BreakpointKind.Target);
                }

                // The `is var` pattern always matches, so only the two flags gate this block.
                // Binding breakpoints are armed only when Just My Code is on and aspects are not
                // stepped over, one per binding method that has the marker point.
                if (justMyCodeEnabled && !stepOverAspectsEnabled && instrumentedFrame.Method.BindingMethods is var binding)
                {
                    foreach (PostSharp.VisualStudio.Debugging.Common.Reflection.IReflectedMethod? thisMethod in binding)
                    {
                        PostSharp.VisualStudio.Debugging.Common.Reflection.SequencePoint? enterBinding
                            = thisMethod.SequencePoints.FindSequencePoint(0xFEEFEC); // FEEFEC = binding (FeeFee)

                        if (enterBinding != null)
                        {
                            this.BreakpointManager.Get(
                                    thread,
                                    thisMethod.DeclaringModule.RuntimeModuleInstance,
                                    thisMethod.Id,
                                    -1,
                                    enterBinding.Value.Offset)
                                .CreateInstance(instrumentedFrame, BreakpointKind.Binding);
                        }
                    }
                }
            }

            // This is set whether or not any breakpoint was armed.
            instrumentedFrame.StepOverAspects = stepOverAspectsEnabled;

            return instrumentedFrame;
        }

        /// <summary>
        /// Repeated calls for the same app domain and call id return the same frame and arm nothing
        /// new, and StepOverAspects keeps its first value. Only a trampoline with finally gets
        /// breakpoints, and these carry no thread.
        /// </summary>
        public InstrumentedAsyncFrame Instrument(PostSharp.VisualStudio.Debugging.Common.Stack.AsyncFrame asyncFrame, bool stepOverAspectsEnabled, bool justMyCodeEnabled)
        {
            var frame = this.AsyncFrameManager.GetFrame(asyncFrame, out bool newFrame);

            if (newFrame)
            {
                if (frame.MoveNextMethod?.SequencePoints.FindFirstNonHiddenSequencePoint() is { } firstNonHiddenSequencePoint &&
                    firstNonHiddenSequencePoint.IsTrampolineWithFinally())
                {
                    PostSharp.VisualStudio.Debugging.Common.Reflection.SequencePoint? exit = frame.MoveNextMethod.SequencePoints.FindSequencePoint(0xFEEFE9); // FEEFE9 = aspect (FeeFee)

                    if (exit != null)
                    {
                        this.BreakpointManager.Get(frame.MoveNextMethod.DeclaringModule.RuntimeModuleInstance, frame.MoveNextMethod.Id, -1, exit.Value.Offset)
                            .CreateInstance(frame, BreakpointKind.Exit);
                    }

                    // The walk goes from this MoveNext to its kick-off method, then to that
                    // method's target, then to the target's own MoveNext. Any missing link leaves
                    // siblingMoveNext null, and no target breakpoint is armed.
                    PostSharp.VisualStudio.Debugging.Common.Reflection.IReflectedMethod? siblingMoveNext = frame.MoveNextMethod?.AsyncKickOffMethod?.TargetMethod?.AsyncMoveNextMethod;

                    PostSharp.VisualStudio.Debugging.Common.Reflection.SequencePoint? moveNext = siblingMoveNext?.SequencePoints.FindFirstNonHiddenSequencePoint();

                    if (moveNext != null)
                    {
                        this.BreakpointManager.Get(siblingMoveNext.DeclaringModule.RuntimeModuleInstance, siblingMoveNext.Id, -1, moveNext.Value.Offset)
                            .CreateInstance(frame, BreakpointKind.Target);
                    }
                }

                frame.StepOverAspects = stepOverAspectsEnabled;
            }

            return frame;
        }
    }
}

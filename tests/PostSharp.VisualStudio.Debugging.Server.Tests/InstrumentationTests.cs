/*
 * Drives the instrumentation provider against in-memory doubles. Runtime records every breakpoint
 * requested, and Method supplies the sequence points and links the provider inspects. The test
 * first checks which frames IsInstrumentable accepts. It then instruments the woven frame and
 * reads back each recorded breakpoint's method, IL offset, thread and enabled state. Finally it
 * disposes the frame and checks that every breakpoint was disabled.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.CorDebugInterop;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Stepping;
using PostSharp.Aspects.Internals;
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces;
using PostSharp.VisualStudio.Debugging.Common.Stack;
using PostSharp.VisualStudio.Debugging.Server.Instrumentation;
using Xunit;

namespace PostSharp.VisualStudio.Debugging.Server.Tests
{
    // The engine's side of a stop, as the IDE debugger would hand it to the extension: a runtime instance whose
    // breakpoints are recorded, and methods with the sequence points the weaver wrote.
    public class InstrumentationTests
    {
        /// <summary>
        /// One object serves as runtime, module, app domain, reflected module and thread, so
        /// whichever of these the provider passes along, it is this instance; the b.Thread ==
        /// runtime check relies on that.
        /// </summary>
        private sealed class Runtime : IRuntimeInstance, IRuntimeModuleInstance, IRuntimeAppDomain, IReflectedModule, IRuntimeThread
        {
            /// <summary>
            /// Kept in creation order, which is why the test reads the aspect exit at index 0 and
            /// the source method's line at index 1.
            /// </summary>
            public readonly List<Breakpoint> Breakpoints = new List<Breakpoint>();

            public IRuntimeInstance RuntimeInstance => this;
            public IRuntimeAppDomain AppDomain => this;
            public IRuntimeModuleInstance RuntimeModuleInstance => this;
            public IRuntimeProcess Process => null;
            public string Name => "Program.dll";
            public bool IsUnloaded => false;
            public IReflectionProvider ReflectionProvider => null;
            public IRuntimeModuleInstance[] FindModulesByName(string searchKey) => new IRuntimeModuleInstance[0];
            public IReflectedType FindTypeDef(string fullName) => null;
            public IMetadataImport GetMetadataImport() => null;
            public IReflectedType GetTypeDef(int token) => null;
            public IReflectedField GetFieldDef(int token) => null;
            public IReflectedMethod GetMethodDef(int token) => null;
            public bool EnsureDebuggerInteropClassLoaded(IRuntimeThread thread) => false;
            public ICorDebugProcess GetCorProcess() => null;
            public StackFrame? GetTopStackFrame(IReflectionProvider reflectionProvider) => null;
            public IRuntimeStepper NewStep(IRuntimeInstance runtimeInstance, DkmStepKind stepKind, DkmStepUnit stepUnit) => null;
            public RuntimeThreadState CaptureThreadState(IReflectionProvider reflectionProvider, IRuntimeInstance runtimeInstance) => default;
            public IRuntimeStepper GetActiveStepper() => null;

            /// <summary>
            /// Records only the thread, method id and IL offset, the values the assertions compare;
            /// nativeOffset and dataItem are dropped.
            /// </summary>
            public IRuntimeBreakpoint CreateBreakpoint(IRuntimeThread thread, IRuntimeModuleInstance moduleInstance, DkmClrMethodId methodId,
                int nativeOffset, int ilOffset, DkmDataItem dataItem)
            {
                var breakpoint = new Breakpoint { Thread = thread, MethodId = methodId, IlOffset = ilOffset };
                this.Breakpoints.Add(breakpoint);
                return breakpoint;
            }
        }

        /// <summary>
        /// Enabled starts false and changes only through Enable and Disable, so the later checks
        /// show the provider's own calls.
        /// </summary>
        private sealed class Breakpoint : IRuntimeBreakpoint
        {
            public bool Enabled;
            public IRuntimeInstance RuntimeInstance => null;
            public Guid SourceId => Guid.Empty;
            public IRuntimeThread Thread { get; set; }
            public IRuntimeModuleInstance ModuleInstance => null;
            public DkmClrMethodId? MethodId { get; set; }
            public int IlOffset { get; set; }
            public void Enable() => this.Enabled = true;
            public void Disable() => this.Enabled = false;
        }

        /// <summary>
        /// Only the settable properties vary between the methods in the test; the rest are fixed
        /// null or false answers.
        /// </summary>
        private sealed class Method : IReflectedMethod
        {
            public DkmClrMethodId Id { get; set; }
            public IReflectedModule DeclaringModule { get; set; }
            public SequencePointSet SequencePoints { get; set; }
            public DebuggerStepOverAspectBehavior StepOverAspectBehavior { get; set; }
            public IReflectedMethod TargetMethod { get; set; }
            public IReadOnlyList<IReflectedMethod> BindingMethods { get; set; }
            public string Name => null;
            public string FullName => null;
            public IReflectedMethod SourceMethod => null;
            public bool IsAspectMethod => false;
            public bool IsAspectGeneratedCode => false;
            public bool IsAsyncMoveNextMethod => false;
            public bool IsAsyncKickOffMethod { get; set; }
            public IReflectedMethod AsyncKickOffMethod => null;
            public IReflectedMethod AsyncMoveNextMethod => null;
        }

        private static SequencePointSet Points(params (int offset, int line)[] points)
        {
            var list = new List<SequencePoint>();
            foreach (var (offset, line) in points)
            {
                list.Add(new SequencePoint(offset, "Program.cs", line, 1, line, 10));
            }

            return new SequencePointSet(list);
        }

        [Fact]
        public void WovenFrameIsSteppedOverToItsSourceMethod()
        {
            var runtime = new Runtime();
            var provider = InstrumentationProviderFactory.GetInstrumentationProvider(runtime);

            // The source method, whose body the weaver moved: its first line is 12.
            var source = new Method { Id = new DkmClrMethodId(0x06000002, 1), DeclaringModule = runtime, SequencePoints = Points((0, SequencePoint.Hidden), (4, 12)) };

            // The woven method: hidden prologue, the aspect's trampoline, then the aspect's exit at IL 0x30.
            var woven = new Method
            {
                Id = new DkmClrMethodId(0x06000001, 1), DeclaringModule = runtime, TargetMethod = source,
                SequencePoints = Points((0, SequencePoint.Hidden), (2, SequencePoint.Trampoline), (0x30, SequencePoint.Finally)),
            };

            // Only an ordinary line, with no target method or step-over setting, so the provider
            // declines it.
            var plain = new Method { Id = new DkmClrMethodId(0x06000003, 1), DeclaringModule = runtime, SequencePoints = Points((0, 20)) };
            // It has no target method, yet ForceStepOver alone makes the frame instrumentable; Id
            // is left at its default.
            var forced = new Method { DeclaringModule = runtime, SequencePoints = Points((0, 20)), StepOverAspectBehavior = DebuggerStepOverAspectBehavior.ForceStepOver };
            // It reuses the woven method's sequence points, so its rejection shows that the async
            // kick-off flag overrides them.
            var kickOff = new Method { DeclaringModule = runtime, SequencePoints = woven.SequencePoints, IsAsyncKickOffMethod = true };
            // Only hidden points, so there is no line to step to and the frame is declined.
            var hiddenOnly = new Method { DeclaringModule = runtime, SequencePoints = Points((0, SequencePoint.Hidden)) };

            Assert.True(provider.IsInstrumentable(new StackFrame(woven, 0x1000, -1, 2)));
            Assert.True(provider.IsInstrumentable(new StackFrame(forced, 0x1000, -1, 0)));
            Assert.False(provider.IsInstrumentable(new StackFrame(plain, 0x1000, -1, 0)));
            Assert.False(provider.IsInstrumentable(new StackFrame(kickOff, 0x1000, -1, 0)));
            Assert.False(provider.IsInstrumentable(new StackFrame(hiddenOnly, 0x1000, -1, 0)));
            // A frame with no method is declined with false rather than an exception.
            Assert.False(provider.IsInstrumentable(new StackFrame(null, 0x1000, -1, 0)));

            // Instrumenting the woven frame sets, for this thread, a breakpoint on the aspect's exit and one on the
            // source method's first line, both enabled and tied to the frame.
            var frame = provider.Instrument(runtime, new StackFrame(woven, 0x1000, -1, 2), stepOverAspectsEnabled: true, justMyCodeEnabled: false);

            Assert.True(frame.StepOverAspects);
            Assert.Equal(2, runtime.Breakpoints.Count);
            // The exit breakpoint sits at 0x30, the woven method's Finally point.
            Assert.Equal((woven.Id, 0x30), (runtime.Breakpoints[0].MethodId.Value, runtime.Breakpoints[0].IlOffset));
            // The target breakpoint sits at IL 4 of the source method, its first point after the
            // hidden one at IL 0.
            Assert.Equal((source.Id, 4), (runtime.Breakpoints[1].MethodId.Value, runtime.Breakpoints[1].IlOffset));
            Assert.All(runtime.Breakpoints, b => Assert.True(b.Enabled && b.Thread == runtime));
            // Kinds sorts the list, so the check ignores the order in which the frame stores its
            // breakpoints.
            Assert.Equal(new[] { BreakpointKind.Exit, BreakpointKind.Target }, new List<BreakpointKind>(Kinds(frame)).ToArray());

            // When the frame leaves the stack, its breakpoints are released.
            frame.Dispose();
            // Dispose disables the breakpoints but leaves them recorded, so the list still holds
            // both.
            Assert.All(runtime.Breakpoints, b => Assert.False(b.Enabled));
        }

        /// <summary>
        /// Copies the Kind of each breakpoint on the frame into a new list and sorts it by enum
        /// value before returning it.
        /// </summary>
        private static IEnumerable<BreakpointKind> Kinds(InstrumentedFrame frame)
        {
            var kinds = new List<BreakpointKind>();
            foreach (var instance in frame.AssociatedBreakpoints)
            {
                kinds.Add(instance.Kind);
            }

            kinds.Sort();
            return kinds;
        }
    }
}

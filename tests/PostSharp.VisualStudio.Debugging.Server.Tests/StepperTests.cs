using System;
using System.Linq;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using Microsoft.VisualStudio.Debugger.Stepping;
using PostSharp.VisualStudio.Debugging.Common;
using PostSharp.VisualStudio.Debugging.Common.Messaging;
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using PostSharp.VisualStudio.Debugging.Server.Messaging;
using Xunit;

[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace PostSharp.VisualStudio.Debugging.Server.Tests
{
    // The engine's side of a step, through its stand-in, as the IDE debugger drives the extension: the user steps into a
    // woven method; the step stops on the weaver's trampoline, and the stepper service decides where it goes on.
    public class StepperTests
    {
        private static int Caller() => Woven();

        private static int Woven() => 42;

        private static readonly int callerToken = typeof(StepperTests).GetMethod(nameof(Caller), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).MetadataToken;
        private static readonly int wovenToken = typeof(StepperTests).GetMethod(nameof(Woven), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).MetadataToken;

        // The IDE's symbol service: the sequence points of the methods, as the weaver wrote them into the PDB.
        private static DkmCustomMessage AnswerSequencePoints(DkmCustomMessage message)
        {
            var request = message.DeserializeParameter<GetMethodSequencePointsRequest>();
            var points = request.MethodToken == wovenToken
                ? new[] { Point(0, SequencePoint.Hidden), Point(2, SequencePoint.Trampoline), Point(0x30, SequencePoint.Finally) }
                : new[] { Point(0, 10), Point(6, 11) };

            return CustomMessageHelper.CreateSerializedMessage(message.Connection, message.Process, message.SourceId, message.MessageCode,
                new GetMethodSequencePointsResponse(points));
        }

        private static SequencePoint Point(int offset, int line) => new SequencePoint(offset, "Program.cs", line, 1, line, 10);

        [Fact]
        public void StepIntoWovenMethodStepsOverTheAspect()
        {
            var process = new DkmProcess(new DkmEngineSettings(false)) { HigherComponent = AnswerSequencePoints };
            var runtime = new DkmClrRuntimeInstance(process);
            var appDomain = new DkmClrAppDomain { Id = 1 };
            var module = new DkmClrModuleInstance(runtime, appDomain, typeof(StepperTests).Assembly.Location, Guid.NewGuid());
            runtime.Modules.Add(module);

            // The engine tells the extension that the runtime library is loaded, and the IDE sends the user's options.
            IDkmModuleInstanceLoadNotification watcher = new ModuleInstanceLoadWatcher();
            watcher.OnModuleInstanceLoad(new DkmClrModuleInstance(runtime, appDomain, "/app/PostSharp.dll", Guid.NewGuid()), null, new DkmEventDescriptorS());
            IDkmCustomMessageForwardReceiver service = new StepperDebuggerService();
            service.SendLower(DkmCustomMessage.Create(process.Connection, process, DebuggerExtensionIds.SourceId, (int) CustomMessageCode.StepperOptionsChanged,
                StepperOptions.StepOverAspects, null));

            // The thread stopped on the trampoline of the woven method, called from the caller (innermost frame first).
            var thread = new DkmThread(process, 1);
            thread.Frames.Add(new DkmStackWalkFrame(thread, DkmClrInstructionAddress.Create(runtime, module, new DkmClrMethodId(wovenToken, 0), 0x10, 2, null), 0x2000, "Woven"));
            thread.Frames.Add(new DkmStackWalkFrame(thread, DkmClrInstructionAddress.Create(runtime, module, new DkmClrMethodId(callerToken, 0), 0x20, 6, null), 0x3000, "Caller"));

            // The user's step into, started in the caller.
            var userStepper = DkmStepper.Create(thread, thread.Frames[1].InstructionAddress, 0x3000, DkmStepKind.Into, DkmStepUnit.Statement, Guid.NewGuid(), null, null);
            userStepper.Enable(false);

            var eventDescriptor = new DkmEventDescriptorS();
            ((IDkmStepCompleteReceived) service).OnStepCompleteReceived(userStepper, thread, false, eventDescriptor);

            // The stop is hidden from the user and the extension steps out of the aspect code instead, by a step of its own.
            Assert.True(eventDescriptor.IsSuppressed);
            Assert.True(userStepper.IsUnloaded);
            var stepper = Assert.Single(thread.GetSteppers());
            Assert.Equal(DkmStepKind.Out, stepper.StepKind);
            Assert.Equal(DebuggerExtension.SourceId, stepper.SourceId);

            // The woven frame is instrumented: a breakpoint for this thread on the aspect's exit (IL 0x30).
            var breakpoint = (DkmRuntimeInstructionBreakpoint) Assert.Single(runtime.Breakpoints);
            var address = (DkmClrInstructionAddress) breakpoint.InstructionAddress;
            Assert.Equal((wovenToken, 0x30u), (address.MethodId.Token, address.ILOffset));
            Assert.True(breakpoint.IsEnabled);
            Assert.Same(thread, breakpoint.Thread);
        }
    }
}

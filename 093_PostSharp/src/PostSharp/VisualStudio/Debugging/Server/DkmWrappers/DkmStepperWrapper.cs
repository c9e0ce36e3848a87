/*
 * Wraps a Concord stepper as IRuntimeStepper, cached per stepper in a weak table. It lets callers
 * attach data items, report step completion, read the starting position or replace the step with a
 * new one. ContinueStep builds a CLR instruction address from the thread's top stack frame and
 * creates a fresh stepper there carrying StepperData. It then closes the wrapped stepper and
 * enables the new one, so callers carry on with the returned wrapper. GetCurrentState turns the
 * stepper's starting address back into a method and offsets through a reflection provider.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Stepping;
using PostSharp.VisualStudio.Debugging.Server.Reflection;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    class DkmStepperWrapper : IRuntimeStepper
    {
        static ConditionalWeakTable<DkmStepper, DkmStepperWrapper> instances = new ConditionalWeakTable<DkmStepper, DkmStepperWrapper>();

        public static IRuntimeStepper Get(DkmStepper stepper)
        {
            if (stepper == null)
            {
                return null;
            }

            return instances.GetValue(stepper, (i) => new DkmStepperWrapper(i));
        }

        public DkmStepper DkmStepper { get; }

        /// <summary>
        /// Uses the Safe lookup of the controlling runtime instance, while ContinueStep uses the
        /// plain one; a runtime that is not CLR yields null.
        /// </summary>
        public IRuntimeInstance RuntimeInstance => DkmClrRuntimeInstanceWrapper.Get(this.DkmStepper.GetControllingRuntimeInstanceSafe() as DkmClrRuntimeInstance);

        public DkmStepKind StepKind => this.DkmStepper.StepKind;

        public Guid SourceId => this.DkmStepper.SourceId;

        public DkmStepperWrapper(DkmStepper stepper)
        {
            this.DkmStepper = stepper;
        }

        public void OnStepComplete(IRuntimeThread thread, bool hasException)
        {
            // The thread must be a DkmThreadWrapper, since any other implementation makes the cast
            // throw InvalidCastException.
            this.DkmStepper.OnStepComplete(((DkmThreadWrapper)thread).DkmThread, hasException);
        }

        public T GetDataItem<T>() where T : DkmDataItem
        {
            return this.DkmStepper.GetDataItem<T>();
        }

        public void AddDataItem<T>(T item) where T : DkmDataItem
        {
            // CreateNew is for attaching a first item of this type, whereas SetDataItem below uses
            // CreateAlways to replace any item already stored.
            this.DkmStepper.SetDataItem(DkmDataCreationDisposition.CreateNew, item);
        }

        public void SetDataItem<T>(T item) where T : DkmDataItem
        {
            this.DkmStepper.SetDataItem(DkmDataCreationDisposition.CreateAlways, item);
        }

        public IRuntimeStepper ContinueStep(IRuntimeThread thread, DkmStepKind stepKind, DkmStepUnit stepUnit = DkmStepUnit.Statement, DkmDataItem stepperDataItem = null)
        {
            var runtimeInstance = this.DkmStepper.GetControllingRuntimeInstance() as DkmClrRuntimeInstance;

            // Both early returns leave the current stepper unclosed, so the old step stays as it
            // was and the caller gets null.
            if (runtimeInstance == null)
            {
                return null;
            }

            // The reflection provider comes from the Safe runtime lookup, while the address below
            // uses the runtime found above.
            var topStackFrame = thread.GetTopStackFrame(DebuggerExtension.GetReflectionProvider(this.RuntimeInstance));

            if (!topStackFrame.HasValue)
            {
                return null;
            }

            // The new address points at the top frame's method and offsets, so the continued step
            // starts where the thread is now, not where this stepper started.
            var targetAddress = DkmClrInstructionAddress.Create(runtimeInstance,
                ((DkmClrModuleInstanceWrapper)topStackFrame.Value.Method.DeclaringModule.RuntimeModuleInstance).DkmModuleInstance, 
                topStackFrame.Value.Method.Id, (uint) topStackFrame.Value.NativeOffset, (uint) topStackFrame.Value.ILOffset, 
                null);

            // An explicit stepperDataItem is used first; otherwise the StepperData attached to
            // this stepper, which may be null, carries over to the new one.
            var nativeStepper = DkmStepper.Create(((DkmThreadWrapper)thread).DkmThread, targetAddress,
                (ulong)topStackFrame.Value.FrameBase, stepKind, stepUnit, DebuggerExtension.SourceId, null, null,
                stepperDataItem ?? this.GetDataItem<StepperData>());

            // Closing comes before enabling, so after this call the wrapped stepper is closed and
            // only the returned one is active.
            this.DkmStepper.Close();
            nativeStepper.Enable(false);

            return DkmStepperWrapper.Get(nativeStepper);
        }

        public StepperData GetCurrentState(IReflectionProvider reflectionProvider)
        {
            var dkmAddress = this.DkmStepper.StartingAddress as DkmClrInstructionAddress;

            // Starting addresses that are not CLR instruction addresses give null instead of a
            // partial state.
            if (dkmAddress == null)
            {
                return null;
            }

            var dkmModuleInstance = DkmClrModuleInstanceWrapper.Get(dkmAddress.ModuleInstance);
            // The method id's token is looked up as a method definition in the module that holds
            // the starting address.
            var method = reflectionProvider.GetModule(dkmModuleInstance).GetMethodDef(dkmAddress.MethodId.Token);

            return new StepperData
            {
                Method = method,
                NativeOffset = (int)dkmAddress.NativeOffset,
                ILOffset = (int)dkmAddress.ILOffset,
            };
        }
    }
}

using System;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Stepping;
using PostSharp.VisualStudio.Debugging.Common.Reflection;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;

namespace PostSharp.VisualStudio.Debugging.Common.RuntimeInterfaces
{
    /// <summary>
    /// A step the engine runs on a thread (the user's, or one the extension started).
    /// </summary>
    internal interface IRuntimeStepper
    {
        /// <summary>
        /// The runtime instance that controls the step, or <c>null</c> where it is not a CLR one.
        /// </summary>
        IRuntimeInstance RuntimeInstance { get; }

        DkmStepKind StepKind { get; }

        /// <summary>
        /// The component that started the step.
        /// </summary>
        Guid SourceId { get; }

        /// <summary>
        /// Ends the step: the debugger stops the thread where it is.
        /// </summary>
        void OnStepComplete(IRuntimeThread thread, bool hasException);

        T GetDataItem<T>() where T : DkmDataItem;

        void SetDataItem<T>(T item) where T : DkmDataItem;

        /// <summary>
        /// Replaces the step by a step of another kind from where the thread stands, started by the extension.
        /// </summary>
        IRuntimeStepper ContinueStep(IRuntimeThread thread, DkmStepKind stepKind, DkmStepUnit stepUnit = DkmStepUnit.Statement,
            DkmDataItem stepperDataItem = null);

        /// <summary>
        /// Where the step started (method and offsets), or <c>null</c>.
        /// </summary>
        StepperData GetCurrentState(IReflectionProvider reflectionProvider);
    }
}

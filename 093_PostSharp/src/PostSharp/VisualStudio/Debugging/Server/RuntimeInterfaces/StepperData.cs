/*
 * Debugger data item that records a stepping position: a reflected method with its native and IL
 * offsets.
 */
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.Clr.SteppingReentryResolvers;
using PostSharp.VisualStudio.Debugging.Server.Reflection;

namespace PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces
{
    internal class StepperData : DkmDataItem
    {
        public IReflectedMethod Method { get; set; }

        public int NativeOffset { get; set; }

        public int ILOffset { get; set; }

        public StepperData Clone()
        {
            // MemberwiseClone makes a shallow copy, so the clone shares the same Method reference.
            return (StepperData)this.MemberwiseClone();
        }
    }
}

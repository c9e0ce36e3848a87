// Stands in for Microsoft.VisualStudio.Debugger.Stepping.DkmStepper of the IDE debugger's engine API (Concord, not
// served): a step the engine runs on a thread. In place of the engine, an enabled stepper is the thread's active one
// until it completes or is closed. Only what the code uses.
using System;

namespace Microsoft.VisualStudio.Debugger.Stepping
{
    public enum DkmStepKind
    {
        Over,
        Into,
        Out
    }

    public enum DkmStepUnit
    {
        Statement,
        Instruction
    }

    public partial class DkmStepper : DkmDataContainer
    {
        private DkmStepper( DkmThread thread, DkmInstructionAddress startingAddress, ulong frameBase, DkmStepKind stepKind, DkmStepUnit stepUnit,
                            Guid sourceId )
        {
            this.Thread = thread;
            this.StartingAddress = startingAddress;
            this.FrameBase = frameBase;
            this.StepKind = stepKind;
            this.StepUnit = stepUnit;
            this.SourceId = sourceId;
        }

        /// <summary>
        /// clrSteppingCodePath and steppingAttributionStepper are ignored in this stub, whereas the
        /// engine takes them into the step it runs.
        /// </summary>
        public static DkmStepper Create( DkmThread thread, DkmInstructionAddress startingAddress, ulong frameBase, DkmStepKind stepKind,
                                         DkmStepUnit stepUnit, Guid sourceId, object clrSteppingCodePath, object steppingAttributionStepper,
                                         DkmDataItem dataItem = null )
        {
            var stepper = new DkmStepper( thread, startingAddress, frameBase, stepKind, stepUnit, sourceId );

            if ( dataItem != null )
            {
                stepper.SetDataItem( DkmDataCreationDisposition.CreateNew, dataItem );
            }

            return stepper;
        }

        public DkmThread Thread { get; }

        public DkmInstructionAddress StartingAddress { get; }

        public ulong FrameBase { get; }

        public DkmStepKind StepKind { get; }

        public DkmStepUnit StepUnit { get; }

        public Guid SourceId { get; }

        public bool IsUnloaded { get; private set; }

        public DkmRuntimeInstance GetControllingRuntimeInstance() => this.StartingAddress.RuntimeInstance;

        /// <summary>
        /// Only lists the stepper as the thread's active one and ignores canStepIntoSameThread,
        /// whereas the engine starts the step when the thread runs.
        /// </summary>
        public void Enable( bool canStepIntoSameThread )
        {
            if ( !this.Thread.steppers.Contains( this ) )
            {
                this.Thread.steppers.Add( this );
            }
        }

        public void OnStepComplete( DkmThread thread, bool hasException )
        {
            thread.steppers.Remove( this );
        }

        public void Close()
        {
            this.IsUnloaded = true;
            this.Thread.steppers.Remove( this );
        }
    }
}

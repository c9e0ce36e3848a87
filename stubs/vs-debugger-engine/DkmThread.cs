// Stands in for Microsoft.VisualStudio.Debugger.DkmThread, DkmRuntimeInstance, DkmModuleInstance and
// DkmInstructionAddress of the IDE debugger's engine API (Concord, not served): a thread of the debugged process with
// the frames of its stack (innermost first, as the engine walks them) and its active steppers; a runtime of the process;
// a loaded module; an address of code. Data holders: the host (a test) sets what the engine would report. Only what the
// code uses.
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Stepping;

namespace Microsoft.VisualStudio.Debugger
{
    public partial class DkmThread : DkmDataContainer
    {
        internal readonly List<DkmStepper> steppers = new List<DkmStepper>();

        public DkmThread( DkmProcess process, int? managedThreadId )
        {
            this.Process = process;
            this.ManagedThreadId = managedThreadId;
        }

        public DkmProcess Process { get; }

        public int? ManagedThreadId { get; }

        /// <summary>
        /// The frames of the thread's stack, innermost first.
        /// </summary>
        public List<DkmStackWalkFrame> Frames { get; } = new List<DkmStackWalkFrame>();

        public void GetManagedThreadProperties( out int managedThreadId )
        {
            managedThreadId = this.ManagedThreadId ?? throw new DkmException( DkmExceptionCode.E_FAIL );
        }

        public DkmStackWalkFrame GetTopStackWalkFrame( DkmRuntimeInstance runtimeInstance )
            => this.Frames.Count > 0 ? this.Frames[0] : throw new DkmException( DkmExceptionCode.E_FAIL );

        public DkmStepper[] GetSteppers() => this.steppers.ToArray();
    }

    public partial class DkmRuntimeInstance
    {
        public DkmRuntimeInstance( DkmProcess process )
        {
            this.Process = process;
        }

        public DkmProcess Process { get; }

        /// <summary>
        /// The breakpoints created in the runtime, as the engine keeps them.
        /// </summary>
        public System.Collections.Generic.List<Breakpoints.DkmRuntimeBreakpoint> Breakpoints { get; } = new System.Collections.Generic.List<Breakpoints.DkmRuntimeBreakpoint>();
    }

    public partial class DkmModuleInstance : DkmDataContainer
    {
        public DkmModuleInstance( DkmRuntimeInstance runtimeInstance, string fullName )
        {
            this.RuntimeInstance = runtimeInstance;
            this.FullName = fullName;
        }

        public DkmRuntimeInstance RuntimeInstance { get; }

        public DkmProcess Process => this.RuntimeInstance.Process;

        public string FullName { get; }

        public string Name => System.IO.Path.GetFileName( this.FullName );

        public bool IsUnloaded { get; set; }
    }

    public partial class DkmInstructionAddress
    {
        protected DkmInstructionAddress( DkmRuntimeInstance runtimeInstance, DkmModuleInstance moduleInstance )
        {
            this.RuntimeInstance = runtimeInstance;
            this.ModuleInstance = moduleInstance;
        }

        public DkmRuntimeInstance RuntimeInstance { get; }

        public DkmModuleInstance ModuleInstance { get; }

        /// <summary>
        /// Whether the engine counts the address as the user's code (Just My Code).
        /// </summary>
        public bool UserCode { get; set; }

        public void IsUserCode( DkmWorkList workList, DkmCompletionRoutine<DkmIsUserCodeAsyncResult> completionRoutine )
            => workList.Add( () => completionRoutine( new DkmIsUserCodeAsyncResult( this.UserCode ) ) );
    }

    public readonly struct DkmIsUserCodeAsyncResult
    {
        public DkmIsUserCodeAsyncResult( bool userCode )
        {
            this.UserCode = userCode;
        }

        public bool UserCode { get; }
    }
}

// Stands in for the CLR types of the IDE debugger's engine API (Microsoft.VisualStudio.Debugger.Clr; Concord, not
// served): a CLR runtime of the debugged process with its application domains, modules and CorDebug objects, a module
// loaded in it, an address of IL code. Data holders: the host (a test) sets what the engine would report. Only what the
// code uses.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.CorDebugInterop;

namespace Microsoft.VisualStudio.Debugger.Clr
{
    public partial class DkmClrRuntimeInstance : DkmRuntimeInstance
    {
        public DkmClrRuntimeInstance( DkmProcess process ) : base( process )
        {
        }

        public List<DkmModuleInstance> Modules { get; } = new List<DkmModuleInstance>();

        public List<DkmClrAppDomain> AppDomains { get; } = new List<DkmClrAppDomain>();

        /// <summary>
        /// The CorDebug process, which only the component in the debugged machine's monitor can reach.
        /// </summary>
        public ICorDebugProcess CorProcess { get; set; }

        public Dictionary<DkmThread, ICorDebugThread> CorThreads { get; } = new Dictionary<DkmThread, ICorDebugThread>();

        public ICorDebugProcess GetCorProcess()
            => this.CorProcess ?? throw new DkmException( DkmExceptionCode.E_CLRDBG_CURRENTLY_IN_MANAGED_HELPER_THREAD );

        public ICorDebugThread GetCorThread( DkmThread thread ) => this.CorThreads.TryGetValue( thread, out var corThread ) ? corThread : null;

        /// <summary>
        /// The CorDebug frames of the threads' frames, by thread and frame base.
        /// </summary>
        public Dictionary<(DkmThread Thread, ulong FrameBase), ICorDebugFrame> CorFrames { get; } = new Dictionary<(DkmThread Thread, ulong FrameBase), ICorDebugFrame>();

        /// <summary>
        /// The CorDebug frame of a thread at a frame base, queried for an interface (<paramref name="iid"/>).
        /// </summary>
        public object GetCorFrame( DkmThread thread, ulong frameBase, Guid iid )
            => this.CorFrames.TryGetValue( (thread, frameBase), out var frame ) ? frame : throw new DkmException( DkmExceptionCode.E_FAIL );

        public DkmClrAppDomain FindAppDomain( int id ) => this.AppDomains.FirstOrDefault( d => d.Id == id );

        public DkmModuleInstance[] FindModulesByName( string name )
            => this.Modules.Where( m => string.Equals( m.Name, name, StringComparison.OrdinalIgnoreCase ) ).ToArray();
    }

    public partial class DkmClrAppDomain
    {
        public int Id { get; set; }
    }

    public partial class DkmClrModuleInstance : DkmModuleInstance
    {
        public DkmClrModuleInstance( DkmClrRuntimeInstance runtimeInstance, DkmClrAppDomain appDomain, string fullName, Guid mvid )
            : base( runtimeInstance, fullName )
        {
            this.AppDomain = appDomain;
            this.Mvid = mvid;
        }

        public new DkmClrRuntimeInstance RuntimeInstance => (DkmClrRuntimeInstance) base.RuntimeInstance;

        public DkmClrAppDomain AppDomain { get; }

        public Guid Mvid { get; }
    }

    public partial class DkmClrInstructionAddress : DkmInstructionAddress
    {
        private DkmClrInstructionAddress( DkmClrRuntimeInstance runtimeInstance, DkmClrModuleInstance moduleInstance, DkmClrMethodId methodId,
                                          uint nativeOffset, uint ilOffset )
            : base( runtimeInstance, moduleInstance )
        {
            this.MethodId = methodId;
            this.NativeOffset = nativeOffset;
            this.ILOffset = ilOffset;
        }

        public static DkmClrInstructionAddress Create( DkmClrRuntimeInstance runtimeInstance, DkmClrModuleInstance moduleInstance,
                                                       DkmClrMethodId methodId, uint nativeOffset, uint ilOffset, object cpuInstruction )
            => new DkmClrInstructionAddress( runtimeInstance, moduleInstance, methodId, nativeOffset, ilOffset );

        public new DkmClrModuleInstance ModuleInstance => (DkmClrModuleInstance) base.ModuleInstance;

        public DkmClrMethodId MethodId { get; }

        public uint NativeOffset { get; }

        public uint ILOffset { get; }
    }
}

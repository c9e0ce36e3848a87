// Stands in for the component interfaces (Microsoft.VisualStudio.Debugger.ComponentInterfaces) of the IDE debugger's
// engine API (Concord, not served) that the IDE-side debugger client implements: the call-stack filter the engine asks
// for each frame it walks, the receiver of custom messages sent up from the debugged process's side, and the process
// start and exit notifications. Only what the client uses.
using Microsoft.VisualStudio.Debugger.CallStack;

namespace Microsoft.VisualStudio.Debugger.ComponentInterfaces
{
    public interface IDkmCallStackFilter
    {
        /// <summary>
        /// The frames to show in place of <paramref name="input"/> (none to hide it); <paramref name="input"/> is
        /// <c>null</c> once the walk has ended.
        /// </summary>
        DkmStackWalkFrame[] FilterNextFrame( DkmStackContext stackContext, DkmStackWalkFrame input );
    }

    public interface IDkmCustomMessageCallbackReceiver
    {
        DkmCustomMessage SendHigher( DkmCustomMessage customMessage );
    }

    public interface IDkmProcessCreateNotification
    {
        void OnProcessCreate( DkmProcess process, DkmWorkList workList, DkmEventDescriptor eventDescriptor );
    }

    public interface IDkmProcessExitNotification
    {
        void OnProcessExit( DkmProcess process, int exitCode, DkmEventDescriptor eventDescriptor );
    }
}

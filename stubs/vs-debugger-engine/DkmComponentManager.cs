// Stands in for Microsoft.VisualStudio.Debugger.DkmComponentManager, DkmEventDescriptorS and the component interfaces
// (Microsoft.VisualStudio.Debugger.ComponentInterfaces) of the IDE debugger's engine API (Concord, not served): the
// engine's calls into the extension's components, the event they may suppress, and the component a thread works for.
// Only what the code uses.
using System;
using Microsoft.VisualStudio.Debugger.Breakpoints;
using Microsoft.VisualStudio.Debugger.Stepping;

namespace Microsoft.VisualStudio.Debugger
{
    public static partial class DkmComponentManager
    {
        [ThreadStatic]
        private static Guid? currentComponentId;

        /// <summary>
        /// The component the current thread works for (the engine sets it before calling a component).
        /// </summary>
        public static Guid CurrentComponentId
        {
            get => currentComponentId ?? Guid.Empty;
            set => currentComponentId = value;
        }

        public static void InitializeThread( Guid componentId, out bool isPreExistingComponent )
        {
            isPreExistingComponent = currentComponentId == componentId;
            currentComponentId = componentId;
        }

        public static void UninitializeThread( Guid componentId )
        {
            if ( currentComponentId == componentId )
            {
                currentComponentId = null;
            }
        }
    }

    public partial class DkmEventDescriptorS
    {
        public bool IsSuppressed { get; private set; }

        public void Suppress() => this.IsSuppressed = true;
    }
}

namespace Microsoft.VisualStudio.Debugger.ComponentInterfaces
{
    public interface IDkmCustomMessageForwardReceiver
    {
        DkmCustomMessage SendLower( DkmCustomMessage customMessage );
    }

    public interface IDkmRuntimeBreakpointReceived
    {
        void OnRuntimeBreakpointReceived( DkmRuntimeBreakpoint runtimeBreakpoint, DkmThread thread, bool hasException,
                                          DkmEventDescriptorS eventDescriptor );
    }

    public interface IDkmStepCompleteReceived
    {
        void OnStepCompleteReceived( DkmStepper stepper, DkmThread thread, bool hasException, DkmEventDescriptorS eventDescriptor );
    }

    public interface IDkmModuleInstanceLoadNotification
    {
        void OnModuleInstanceLoad( DkmModuleInstance moduleInstance, DkmWorkList workList, DkmEventDescriptorS eventDescriptor );
    }
}

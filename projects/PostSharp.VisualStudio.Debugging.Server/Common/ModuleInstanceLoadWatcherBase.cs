using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.ComponentInterfaces;
using PostSharp.VisualStudio.Debugging.Server;

namespace PostSharp.VisualStudio.Debugging.Common
{
    /// <summary>
    /// Marks a process once the product's library (PostSharp.dll) is loaded in it; before, no frame of the process can
    /// be woven and the stepper service leaves its events alone.
    /// </summary>
    public abstract class ModuleInstanceLoadWatcherBase : IDkmModuleInstanceLoadNotification
    {
        protected abstract bool GetMainModuleLoaded( DkmProcess process );

        protected abstract void SetMainModuleLoaded( DkmProcess process );

        void IDkmModuleInstanceLoadNotification.OnModuleInstanceLoad( DkmModuleInstance moduleInstance, DkmWorkList workList,
                                                                      DkmEventDescriptorS eventDescriptor )
        {
            if ( !this.GetMainModuleLoaded( moduleInstance.Process ) && moduleInstance.IsPostSharpDll() )
            {
                this.SetMainModuleLoaded( moduleInstance.Process );
            }
        }
    }
}

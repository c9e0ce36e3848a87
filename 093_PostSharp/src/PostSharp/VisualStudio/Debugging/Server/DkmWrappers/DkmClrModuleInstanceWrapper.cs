/*
 * Wraps a debugger CLR module instance behind IRuntimeModuleInstance and reuses one wrapper per
 * module instance through a weak-keyed table. The related runtime instance, app domain and process
 * are not stored. Each access wraps them again through the Get method of their own wrapper. Data
 * items are stored on and read from the underlying module instance, not on this wrapper.
 */
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System;
using System.Security;
using Dia2Lib;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using Microsoft.VisualStudio.Debugger.CallStack;
using Microsoft.VisualStudio.Debugger.Stepping;
using Microsoft.VisualStudio.Debugger.Intervals;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PostSharp.VisualStudio.Debugging.Server.DkmWrappers
{
    class DkmClrModuleInstanceWrapper : IRuntimeModuleInstance
    {

        private static ConditionalWeakTable<DkmClrModuleInstance, DkmClrModuleInstanceWrapper> instances = new ConditionalWeakTable<DkmClrModuleInstance, DkmClrModuleInstanceWrapper>();

        /// <summary>
        /// There is no null check here, unlike in the app-domain wrapper. A null module instance
        /// reaches the weak table, which throws on a null key.
        /// </summary>
        public static IRuntimeModuleInstance Get( DkmClrModuleInstance moduleInstance )
        {
            return instances.GetValue( moduleInstance, 
                ( DkmClrModuleInstance i ) => new DkmClrModuleInstanceWrapper( i ) );
        }
        
        public bool IsUnloaded => this.DkmModuleInstance.IsUnloaded;

        public DkmClrModuleInstance DkmModuleInstance { get; }

        public IRuntimeInstance RuntimeInstance => DkmClrRuntimeInstanceWrapper.Get( DkmModuleInstance.RuntimeInstance );

        /// <summary>
        /// This is null when the module instance has no app domain, because the app-domain wrapper
        /// passes null through.
        /// </summary>
        public IRuntimeAppDomain AppDomain => DkmClrAppDomainWrapper.Get( this.DkmModuleInstance.AppDomain );

        public IRuntimeProcess Process => DkmProcessWrapper.Get( this.DkmModuleInstance.Process );

        public string Name => this.DkmModuleInstance.Name;

        private DkmClrModuleInstanceWrapper( DkmClrModuleInstance runtimeInstance )
        {
            this.DkmModuleInstance = runtimeInstance;
        }

        public T GetDataItem<T>() where T : DkmDataItem => this.DkmModuleInstance.GetDataItem<T>();

        /// <summary>
        /// The item is attached to the wrapped module instance with the CreateNew disposition. Any
        /// wrapper of the same instance, or direct use of that instance, sees it through
        /// GetDataItem.
        /// </summary>
        public void AddDataItem<T>( T item ) where T : DkmDataItem => this.DkmModuleInstance.SetDataItem( DkmDataCreationDisposition.CreateNew, item );
    }
}

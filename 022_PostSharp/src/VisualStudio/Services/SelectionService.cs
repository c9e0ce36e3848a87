/*
 * Finds which project the user has selected in the Visual Studio shell and offers helpers that
 * fetch shell services and check their type. SelectionService reads the shell's current selection
 * through IVsMonitorSelection, turns the raw COM pointer into an IVsHierarchy, and looks that
 * hierarchy up among the workspace solution's projects. Both dependencies live in one nested
 * object that is initialized asynchronously. Until it reports initialized, both getters return
 * null, so callers should await WhenInitializedAsync or StartServiceAsync first.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Interop;
using PostSharp.VisualStudio.Services.Locator;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using IAsyncServiceProvider = Microsoft.VisualStudio.Shell.IAsyncServiceProvider;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// Thread-affine, so the instance is meant to be used from the thread that owns it.
    /// </summary>
    [ThreadAffine]
    public sealed class SelectionService : ISelectionService,
                                           IThreadAffineService,
                                           IAsyncInitializedService,
                                           IAsyncAutoStartService
    {
        /// <summary>
        /// Holds the two dependencies; their setters are private, so SelectionService only reads
        /// them and relies on the base type for the initialization state.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            public IPostSharpWorkspace PostSharpWorkspace { get; private set; }
            public IVsMonitorSelection VsSelectionService { get; private set; }
        }

        /// <summary>
        /// Shared by every member: its IsInitialized flag gates both getters, and disposing this
        /// service disposes it.
        /// </summary>
        private readonly ImportedServices services = new ImportedServices();

        /// <summary>
        /// Returns null when not initialized, when nothing is selected, or when no solution is
        /// loaded.
        /// </summary>
        public PsProjectInfo GetSelectedProject()
        {
            if (!this.services.IsInitialized)
            {
                return null;
            }

            IVsHierarchy selectedHierarchy = this.GetSelectedHierarchy();

            if (selectedHierarchy == null)
            {
                TraceUtility.TraceInformation( "GetSelectedHierarchy returned null" );
                return null;
            }

            PsSolutionInfo solutionInfo = this.services.PostSharpWorkspace.Solution;
            if (solutionInfo == null)
            {
                return null;
            }

            // The selected hierarchy object itself is the lookup key into the solution's projects.
            return solutionInfo.Projects[selectedHierarchy];
        }

        /// <summary>
        /// Only the hierarchy pointer from the selection is used; the item id, multi-select and
        /// selection-container outputs are ignored.
        /// </summary>
        public IVsHierarchy GetSelectedHierarchy()
        {
            if ( !this.services.IsInitialized)
            {
                return null;
            }

            // Get current selection in the solutuon becuase this:
            // https://msdn.microsoft.com/en-us/library/microsoft.visualstudio.shell.interop.ivssolution.aspx
            // returns only hierarchy
            nint hierarchyPtr;
            uint itemid;
            Microsoft.VisualStudio.Shell.Interop.IVsMultiItemSelect multiItemSelect;
            nint selectionContainerPtr;

            int hr = this.services.VsSelectionService.GetCurrentSelection( out hierarchyPtr, out itemid, out multiItemSelect, out selectionContainerPtr );

            // Any non-zero HRESULT counts as failure, including success codes such as S_FALSE.
            if ( hr != 0 || hierarchyPtr == IntPtr.Zero )
            {
                TraceUtility.TraceWarning( "IVsMonitorSelection.GetCurrentSelection returned NULL." );
                return null;
            }

            // Wraps the raw IUnknown pointer in a managed object exposed as IVsHierarchy.
            object selectedObject = Marshal.GetTypedObjectForIUnknown( hierarchyPtr, typeof( IVsHierarchy ) );

            // Make sure we are getting a IVsHierarchy interface
            IVsHierarchy selectedHierarchy = selectedObject as IVsHierarchy;

            // Null if the wrapped object does not implement IVsHierarchy.
            return selectedHierarchy;
        }

        /// <summary>
        /// Auto-start does nothing beyond waiting for the imported services to finish initializing.
        /// </summary>
        public Task StartServiceAsync( CancellationToken cancellationToken )
        {
            return this.WhenInitializedAsync( cancellationToken );
        }

        public Task WhenInitializedAsync( CancellationToken cancellationToken )
        {
            return this.services.WhenInitializedAsync( cancellationToken );
        }

        public void Dispose()
        {
            this.services.Dispose();
        }
    }

    public static class ServiceProviderExtensions
    {
        /// <summary>
        /// Used by every lookup below. A null result throws an error naming the requested type. An
        /// object of another type throws an error naming the actual, target and requested types.
        /// </summary>
        private static TargetServiceType CheckAndCastService<SourceServiceType, TargetServiceType>(
            object serviceObject)
        {
            if ( serviceObject == null )
                throw new InvalidOperationException( string.Format( "\"{0}\" service was not found.", typeof( SourceServiceType ) ) );

            if (serviceObject is TargetServiceType)
            {
                return (TargetServiceType)serviceObject;
            }

            throw new InvalidOperationException( string.Format( "Got \"{0}\" service instead of \"{1}\" service when asking for \"{2}\" " +
                                                                "service.", serviceObject.GetType(), typeof( TargetServiceType ),
                                                                typeof( SourceServiceType ) ) );
        }

        /// <summary>
        /// The source type is the key asked of the provider, and the target type is what the result
        /// must be. This lets a service registered under one type be returned as an interface it
        /// implements.
        /// </summary>
        [Obsolete("Use GetServiceSafelyAsync instead.")]
        public static TargetServiceType GetServiceSafely<SourceServiceType, TargetServiceType>(
            [Required] this System.IServiceProvider serviceProvider)
        {
            TargetServiceType serviceObject = CheckAndCastService<SourceServiceType, TargetServiceType>( serviceProvider.GetService( typeof( SourceServiceType ) ) );

            return serviceObject;
        }

        /// <summary>
        /// Uses the same type as both lookup key and expected result.
        /// </summary>
        [Obsolete("Use GetServiceSafelyAsync instead.")]
        public static ServiceType GetServiceSafely<ServiceType>(
            [Required] this System.IServiceProvider serviceProvider)
        {
            return GetServiceSafely<ServiceType, ServiceType>( serviceProvider );
        }

        #region IAsyncServiceProvider

        /// <summary>
        /// Awaits the provider's lookup, then applies the same null and type checks as the
        /// synchronous form.
        /// </summary>
        public static async Task<TargetServiceType> GetServiceSafelyAsync<SourceServiceType, TargetServiceType>(
            [Required] this IAsyncServiceProvider serviceProvider )
        {
            object value = await serviceProvider.GetServiceAsync(typeof(SourceServiceType));
            TargetServiceType serviceObject = CheckAndCastService<SourceServiceType, TargetServiceType>(value);
            return serviceObject;
        }

        /// <summary>
        /// Asynchronous single-type form; the lookup key and expected type are the same.
        /// </summary>
        public static Task<ServiceType> GetServiceSafelyAsync<ServiceType>(
            [Required] this IAsyncServiceProvider serviceProvider )
        {
            return GetServiceSafelyAsync<ServiceType, ServiceType>( serviceProvider );
        }

        #endregion
    }
}

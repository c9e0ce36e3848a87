/*
 * Collects diagnostics per source file and raises DiagnosticsChanged whenever that collection
 * changes. Consumers read one flattened list through GetDiagnostics. Producers push diagnostics
 * through SetDiagnostics, keyed by the syntax tree's file path. Once the IDE is initialized, the
 * hub subscribes to solution events, and then to the hierarchy events of each project that is
 * opened or loaded. Item deletion or invalidation, project close or unload, solution close and
 * disposal each clear the diagnostics of every file, not only the affected one. OnIdeInitialized
 * has to run before Dispose, because Dispose uses the solution service that it stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Services;
using PostSharp.Platform;
using Microsoft.CodeAnalysis.Diagnostics;
using PostSharp.Platform.VisualStudio;
using PostSharp.Platform.Settings;
using PostSharp.CodeModel.MetadataSchema;
using PostSharp.CodeModel.Public;
using PostSharp.Extensibility;
using PostSharp.Platform.Model.Diagnostic;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.SinceVS140.View.Diagnostics
{
    [ReaderWriterSynchronized]
    [Export(typeof(DiagnosticHub))]
    [Export(typeof(IPackageExtensionService))]
    public class DiagnosticHub : IVsHierarchyEvents, IVsSolutionEvents, IPackageExtensionService, IDisposable
    {
        /// <summary>
        /// Keyed by syntax tree file path. SetDiagnostics stores only non-empty lists, so a key
        /// exists only while its file has at least one diagnostic.
        /// </summary>
        [Child]
        private AdvisableDictionary<string, List<DiagnosticInfo>> diagnosticsByFile = new AdvisableDictionary<string, List<DiagnosticInfo>>();
        /// <summary>
        /// Maps a hierarchy's hash code to the cookie returned when subscribing to its events. It
        /// prevents a second subscription and supplies the cookie needed to unsubscribe.
        /// </summary>
        [Child]
        private AdvisableDictionary<int, uint> advisedHierarchyEventsCookies = new AdvisableDictionary<int, uint>();
        /// <summary>
        /// Cookie from AdviseSolutionEvents, handed back to UnadviseSolutionEvents on disposal.
        /// </summary>
        private uint advisedSolutionEventsCookie;

        [Reference]
        private IVsSolution solutionService;




        /// <summary>
        /// Carries no detail about which file changed, so handlers re-read everything through
        /// GetDiagnostics.
        /// </summary>
        public event EventHandler DiagnosticsChanged;

        /// <summary>
        /// Replaces a file's whole list. For example, if file A holds 2 diagnostics and then
        /// reports none, its entry is removed and the event fires. A further empty report for A
        /// changes nothing and fires nothing. A non-empty report always fires, even when it equals
        /// the stored list.
        /// </summary>
        public void SetDiagnostics(SemanticModel semanticModel, List<DiagnosticInfo> diagnostics)
        {
            var filePath = semanticModel.SyntaxTree.FilePath;

            if (diagnostics.Any())
            {
                this.diagnosticsByFile[filePath] = diagnostics;
                this.OnDiagnosticsChanged();
            }
            else
            {
                if (this.diagnosticsByFile.ContainsKey(filePath))
                {
                    this.diagnosticsByFile.Remove(filePath);
                    this.OnDiagnosticsChanged();
                }
            }
        }

        private void OnDiagnosticsChanged()
        {
            // The null-conditional call makes raising with no subscribers a no-op.
            this.DiagnosticsChanged?.Invoke(this, EventArgs.Empty);
        }

        public IList<DiagnosticInfo> GetDiagnostics()
        {
            // Builds a new list on each call, concatenating the files' lists in dictionary
            // enumeration order.
            return this.diagnosticsByFile.SelectMany(f => f.Value).ToList();
        }



        int IVsHierarchyEvents.OnItemAdded(uint itemidParent, uint itemidSiblingPrev, uint itemidAdded)
        {
            return VSConstants.S_OK;
        }

        int IVsHierarchyEvents.OnItemsAppended(uint itemidParent)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Deleting any single item clears the diagnostics of all files.
        /// </summary>
        int IVsHierarchyEvents.OnItemDeleted(uint itemid)
        {
            this.ClearDiagnostics();
            return VSConstants.S_OK;
        }

        int IVsHierarchyEvents.OnPropertyChanged(uint itemid, int propid, uint flags)
        {
            return VSConstants.S_OK;
        }

        int IVsHierarchyEvents.OnInvalidateItems(uint itemidParent)
        {
            // We may receive this type of notification instead of OnItemDeleted.

            this.ClearDiagnostics();
            return VSConstants.S_OK;
        }

        int IVsHierarchyEvents.OnInvalidateIcon(IntPtr hicon)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Subscribes to the newly opened project's hierarchy so that item deletions and
        /// invalidations clear diagnostics.
        /// </summary>
        int IVsSolutionEvents.OnAfterOpenProject(IVsHierarchy pHierarchy, int fAdded)
        {
            this.AdviseHierarchyEvents(pHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseProject(IVsHierarchy pHierarchy, int fRemoving, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Unsubscribes first, then clears, so the closing hierarchy sends no further callbacks.
        /// </summary>
        int IVsSolutionEvents.OnBeforeCloseProject(IVsHierarchy pHierarchy, int fRemoved)
        {
            this.UnadviseHierarchyEvents(pHierarchy);
            this.ClearDiagnostics();
            return VSConstants.S_OK;
        }

        /// <summary>
        /// On reload, only the real hierarchy is subscribed; the stub hierarchy is ignored.
        /// </summary>
        int IVsSolutionEvents.OnAfterLoadProject(IVsHierarchy pStubHierarchy, IVsHierarchy pRealHierarchy)
        {
            this.AdviseHierarchyEvents(pRealHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryUnloadProject(IVsHierarchy pRealHierarchy, ref int pfCancel)
        {
            // Unsubscribes as soon as unloading is queried, whether or not it proceeds; clearing
            // waits until OnBeforeUnloadProject.
            this.UnadviseHierarchyEvents(pRealHierarchy);
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeUnloadProject(IVsHierarchy pRealHierarchy, IVsHierarchy pStubHierarchy)
        {
            this.ClearDiagnostics();
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterOpenSolution(object pUnkReserved, int fNewSolution)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnQueryCloseSolution(object pUnkReserved, ref int pfCancel)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnBeforeCloseSolution(object pUnkReserved)
        {
            return VSConstants.S_OK;
        }

        int IVsSolutionEvents.OnAfterCloseSolution(object pUnkReserved)
        {
            this.ClearDiagnostics();
            return VSConstants.S_OK;
        }



        void IPackageExtensionService.OnIdeInitialized()
        {
            // Stores the solution service for Dispose and registers this hub for solution events.
            this.solutionService = (IVsSolution)ServiceProvider.GlobalProvider.GetService(typeof(SVsSolution));
            this.solutionService.AdviseSolutionEvents(this, out var cookie);
            this.advisedSolutionEventsCookie = cookie;
        }

        void IDisposable.Dispose()
        {
            this.solutionService.UnadviseSolutionEvents(this.advisedSolutionEventsCookie);
            this.ClearDiagnostics();
        }

        private void AdviseHierarchyEvents(IVsHierarchy hierarchy)
        {
            // The same hierarchy object gives the same key, so opening and then loading a project
            // subscribes it only once.
            var hierarchyKey = hierarchy.GetHashCode();

            if (!this.advisedHierarchyEventsCookies.ContainsKey(hierarchyKey))
            {
                hierarchy.AdviseHierarchyEvents(this, out var value);
                this.advisedHierarchyEventsCookies[hierarchyKey] = value;
            }
        }

        private void UnadviseHierarchyEvents(IVsHierarchy hierarchy)
        {
            var hierarchyKey = hierarchy.GetHashCode();

            if (this.advisedHierarchyEventsCookies.TryGetValue(hierarchyKey, out var cookie))
            {
                // The entry is removed before unsubscribing, so a repeated call for the same
                // hierarchy does nothing.
                this.advisedHierarchyEventsCookies.Remove(hierarchyKey);
                hierarchy.UnadviseHierarchyEvents(cookie);
            }
        }

        private void ClearDiagnostics()
        {
            // Raises the event even when nothing was stored.
            this.diagnosticsByFile.Clear();
            this.OnDiagnosticsChanged();
        }
    }
}

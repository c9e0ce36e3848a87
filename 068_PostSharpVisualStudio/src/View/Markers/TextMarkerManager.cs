/*
 * Keeps one TextMarkerLayer for each open editor window frame. The layers are added or removed as
 * the text-marker editor option changes, as documents open or close, and as the solution model
 * updates. OnIdeInitialized must run first: it records the current option value and subscribes to
 * the document-table, option and solution events. A refresh disposes every layer and then builds
 * fresh ones for each document in the table, while opening or closing a document adds or removes
 * just that document's layer. Layers call back into the manager for the parsing service and the
 * quick-info broker.
 */
using System;
using System.Linq;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Formatting;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using ComponentModelExtensions = Microsoft.VisualStudio.ComponentModelHost.ComponentModelExtensions;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.VisualStudio.ObjectExplorer;
using IServiceProvider = System.IServiceProvider;

namespace PostSharp.VisualStudio.View.Markers
{
    [Export( typeof(IPackageExtensionService))]
    [ThreadAffine]
    internal sealed class TextMarkerManager : IPackageExtensionService, IDisposable
    {
        [Import( typeof(SVsServiceProvider))][Reference] private IServiceProvider site;

        [Reference] private IQuickInfoBroker quickInfoBroker;

        [Import][Reference] private ICodeParsingService codeParsingService;
        /// <summary>
        /// Keyed by window frame. AddMarkers checks this first, so a frame holds at most one layer
        /// until it is removed.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Weak )]
        private AdvisableDictionary<IVsWindowFrame, TextMarkerLayer> layers =
            new AdvisableDictionary<IVsWindowFrame, TextMarkerLayer>();

        /// <summary>
        /// The option value last acted on. OnGeneralOptionsChanged compares against it so layers
        /// are only rebuilt or cleared when ShowTextMarkers actually flips.
        /// </summary>
        private bool markersVisible;

        [Import][Reference] private IDocumentTable documentTable;
        
        [Import][Reference] private IModelService modelService;

        [Import][Reference] private IOptionsService optionsService;

        [ImportingConstructor]
        public TextMarkerManager( IIdeService ideService )
        {
        }

        [Dispatched]
        private void OnGeneralOptionsChanged( object sender, EventArgs e1 )
        {
            TraceUtility.TraceInformation( "Global options changed." );
            // Example: markersVisible is false and the option becomes true, so RefreshTextMarkers
            // builds layers and the flag becomes true. A change that leaves ShowTextMarkers as it
            // was does nothing here.
            if (this.markersVisible != this.optionsService.EditorOptions.ShowTextMarkers)
            {
                if (this.markersVisible)
                {
                    this.RemoveMarkers();
                }
                else
                {
                    this.RefreshTextMarkers();
                }

                this.markersVisible = this.optionsService.EditorOptions.ShowTextMarkers;
            }
        }

        private void OnDocumentOpened( object sender, DocumentEventArgs e )
        {
            TraceUtility.TraceInformation( "Document opened." );
            if (this.optionsService.EditorOptions.ShowTextMarkers)
            {
                // Markers are skipped when the solution has no aspect classes, or when the
                // project's name is missing from the solution's project collection. A null DTE
                // project or a null name falls through and still gets markers.
                if (this.modelService.Solution.AspectClasses.Count == 0)
                {
                    TraceUtility.TraceInformation( "Don't add markers: no aspect loaded." );
                    return;
                }

                var project = e.Document.ProjectInfo.VsHierarchy.ToDteProject();
                if (project != null)
                {
                    var projectName = project.GetNameSafe();
                    if (projectName != null && !this.modelService.Solution.Projects.Contains( projectName ))
                    {
                        TraceUtility.TraceInformation( "Don't add markers: no aspects found in project {0}.", projectName );
                        return;
                    }
                }

                // Passing false means no UpdateAsync is started here, unlike the refresh path,
                // which passes true.
                this.AddMarkers( e.Document, false );
            }
        }

        private void OnDocumentClosed( object sender, DocumentEventArgs e )
        {
            TraceUtility.TraceInformation( "Document closed." );
            // Runs whatever the option says; a frame with no layer is left alone.
            this.RemoveMarkers( e.Document );
        }

        [Dispatched]
        private void OnSourceUpdated( object sender, EventArgs e )
        {
            if (this.optionsService.EditorOptions.ShowTextMarkers)
            {
                this.RefreshTextMarkers();
            }
        }

        private void RefreshTextMarkers()
        {
            TraceUtility.TraceInformation( "Refreshing markers inside all opened documents." );

            // Everything is cleared first, so when no aspects are loaded the early return leaves
            // no markers at all, and otherwise every layer is rebuilt from scratch.
            this.RemoveMarkers();

            if (this.modelService.Solution == null || this.modelService.Solution.AspectClasses.Count == 0)
            {
                TraceUtility.TraceInformation( "Don't add markers: no aspect loaded." );

                return;
            }

            foreach (DocumentInfo document in this.documentTable.GetDocuments())
            {
                this.AddMarkers( document, true );
            }
        }

        internal ICodeParsingService CodeParsingService => this.codeParsingService;

        internal IQuickInfoBroker QuickInfoBroker
        {
            get
            {
                // Resolved from SComponentModel on first access and cached in the field after
                // that.
                if (this.quickInfoBroker == null)
                {
                    var componentModel =
                        (IComponentModel) this.site.GetServiceChecked( typeof(SComponentModel) );
                    this.quickInfoBroker = componentModel.GetServiceChecked<IQuickInfoBroker>();
                }

                return this.quickInfoBroker;
            }
        }

        private void AddMarkers( DocumentInfo document, bool immediate )
        {
            TraceUtility.TraceInformation( "Adding markers to document {0}.", document );

            // A frame that already has a layer keeps it and gets no second one.
            if (this.layers.ContainsKey( document.Frame ))
            {
                return;
            }

            var view = document.WpfTextView.Value;
            if (view != null)
            {
                TextMarkerLayer layer = new TextMarkerLayer( this, document, view );
                // Only refreshes pass true and start an update at once; newly opened documents
                // don't start one here.
                if (immediate)
                {
                    layer.UpdateAsync();
                }

                // Expose the marker layer in the view
                CodeEnhancementsRef.Set( document.TextBuffer.Value, layer );

                // Registered only when a view exists, so a document whose view was null gets no
                // entry and a later refresh can try again.
                this.layers.Add( document.Frame, layer );
            }
            else
            {
                TraceUtility.TraceWarning( "WpfTextView is null for document {0}", document.FileName ?? string.Empty );
            }
        }

        private void RemoveMarkers()
        {
            foreach (var layer in this.layers.Values)
            {
                layer.Dispose();
            }

            // Each layer is disposed before the dictionary is emptied.
            this.layers.Clear();
        }

        private void RemoveMarkers( DocumentInfo documentInfo )
        {
            if (this.layers.TryGetValue( documentInfo.Frame, out var layer ))
            {
                layer.Dispose();
                // The layer is disposed before its entry is removed, so no frame keeps a disposed
                // layer.
                this.layers.Remove( documentInfo.Frame );
            }
        }

        public void Dispose()
        {

        }
        void IPackageExtensionService.OnIdeInitialized()
        {
            TraceUtility.TraceInformation( "Instantiating TextMarkerManager." );

            this.documentTable.DocumentOpened += this.OnDocumentOpened;
            this.documentTable.DocumentClosed += this.OnDocumentClosed;

            // Captured before subscribing to Changed, so the first change notification compares
            // against the real starting state.
            this.markersVisible = this.optionsService.EditorOptions.ShowTextMarkers;

            this.optionsService.EditorOptions.Changed += this.OnGeneralOptionsChanged;
            // Each solution update triggers a full refresh whenever the option is on.
            this.modelService.Solution.Updated += this.OnSourceUpdated;
        }
    }
}

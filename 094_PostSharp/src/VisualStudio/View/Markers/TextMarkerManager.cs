/*
 * Keeps one text marker layer on each open editor window frame whose document may carry aspects,
 * and drives it from IDE events. Once OnIdeInitialized subscribes to document open and close,
 * editor option changes and solution model updates, opening a document adds a layer and closing it
 * removes that layer. An option change or a model update disposes every layer and rebuilds them
 * for all documents in the document table. Layers are kept in a dictionary keyed by window frame,
 * and the quick-info broker is looked up lazily on first use.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using System;
using System.ComponentModel.Composition;
using EnvDTE;
using IServiceProvider = System.IServiceProvider;
using SVsServiceProvider = Microsoft.VisualStudio.Shell.SVsServiceProvider;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;


namespace PostSharp.VisualStudio.View.Markers
{
    [ThreadAffine]
    [Export(typeof(IPackageExtensionService))]
    internal sealed class TextMarkerManager : IPackageExtensionService, IDisposable
    {
        [Import( typeof( SVsServiceProvider ) )]
        [Reference]
        private IServiceProvider site = default!;

        [Reference]
        private IQuickInfoBroker? quickInfoBroker;

        [Reference]
        [Import]
        private ICodeParsingService codeParsingService = default!;


        /// <summary>
        /// The ShowTextMarkers value last acted upon, so an options change does work only when this
        /// setting actually flips, not on every unrelated option change.
        /// </summary>
        private bool markersVisible;

        [Import]
        [Reference]
        IDocumentTable documentTable = default!;

        [Reference]
        [Import]
        private IModelService modelService = default!;

        [Import]
        [Reference]
        private IOptionsService optionsService = default!;

        [ImportingConstructor]
        public TextMarkerManager( IIdeService ideService )
        {
        }

        [Dispatched]
        private void OnGeneralOptionsChanged( object sender, EventArgs e1)
        {TraceUtility.TraceInformation("Global options changed.");

            // Example: if markersVisible is true and the option is now false, all layers are
            // disposed; from false to true, layers are rebuilt for every open document. The new
            // value is stored afterwards either way.
            if (markersVisible != this.optionsService.EditorOptions.ShowTextMarkers)
            {
                if (markersVisible)
                    this.RemoveMarkers();
                else
                    this.RefreshTextMarkers();

                markersVisible = this.optionsService.EditorOptions.ShowTextMarkers;
            }
        }

        private void OnDocumentOpened( object sender, DocumentEventArgs e )
        {
            TraceUtility.TraceInformation("Document opened.");
            if ( this.optionsService.EditorOptions.ShowTextMarkers)
            {
                // We'll add markers only if there is an aspect.
                if (this.modelService.Solution!.AspectClasses.Count == 0)
                {
                    TraceUtility.TraceInformation("Don't add markers: no aspect loaded.");
                    return;
                }

                // Check that there any aspect in the project.
                var project = DteHelpers.ToDteProject(e.Document.VsHierarchy);

                // When the hierarchy maps to no DTE project, or its name is null, the project
                // check is passed over and markers are still added.
                if (project != null)
                {
                    var projectName = project.GetNameSafe();
                    if ( projectName != null && !this.modelService.Solution!.Projects.Contains( projectName ))
                    {
                        TraceUtility.TraceInformation( "Don't add markers: no aspects found in project {0}.", projectName );
                        return;
                    }
                }

                // Passing false means no immediate UpdateAsync call is made for a layer created on
                // open.
                this.AddMarkers(e.Document, false);
            }
        }


        private void OnDocumentClosed( object sender, DocumentEventArgs e )
        {
            TraceUtility.TraceInformation("Document closed.");
            // Does nothing when this frame has no layer, for example when it was skipped on open.
            this.RemoveMarkers(e.Document);
        }

        [Dispatched]
        private void OnSourceUpdated( object sender, EventArgs e )
        {
            // While markers are hidden, model updates are ignored; the layers were already removed
            // when the option changed.
            if ( this.optionsService.EditorOptions.ShowTextMarkers )
            {
                // Refresh all markers.
                this.RefreshTextMarkers();
            }
        }

        /// <summary>
        /// One layer per window frame; the key is also the guard against adding a second layer to
        /// the same frame.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableDictionary<IVsWindowFrame, TextMarkerLayer> layers { get; set; } = new();

        private void RefreshTextMarkers()
        {
            TraceUtility.TraceInformation("Refreshing markers inside all opened documents.");
            // Add markers to for new solution.
            this.RemoveMarkers();

            // A null solution or one with no aspect classes leaves every document without markers,
            // since the layers were removed above.
            if (this.modelService.Solution == null || this.modelService.Solution.AspectClasses.Count == 0)
            {
                TraceUtility.TraceInformation("Don't add markers: no aspect loaded.");
                return;
            }

            var documents = this.documentTable.GetDocuments();

            foreach (DocumentInfo document in documents)
            {
                this.AddMarkers(document, true);
            }
        }

        internal ICodeParsingService CodeParsingService => this.codeParsingService;

        internal IQuickInfoBroker QuickInfoBroker
        {
            get
            {
                // Resolved once from the component model on first access and cached in the field
                // afterwards.
                if (this.quickInfoBroker == null)
                {
                    var componentModel = (IComponentModel)ServiceProviderHelper.GetServiceChecked(this.site, typeof(SComponentModel));
                    this.quickInfoBroker = componentModel.GetServiceChecked<IQuickInfoBroker>();
                }

                return this.quickInfoBroker;
            }

        }

        private void AddMarkers(DocumentInfo document, bool immediate)
        {
            TraceUtility.TraceInformation("Adding markers to document {0}.", document);

            // Duplicate open events or a refresh over a frame that already has a layer return here
            // without changes.
            if ( this.layers.ContainsKey( document.Frame ) )
            {
                return;
            }
            if ( document.WpfTextView != null )
            {
                var layer = new TextMarkerLayer( this, document, document.WpfTextView );

                
                // Only the refresh path asks for an immediate update, because those documents are
                // already open and showing text.
                if (immediate)
                {
                    layer.UpdateAsync();
                }


                // The layer is registered against the text buffer before it is stored by frame.
                CodeEnhancementsRef.Set( document.TextBuffer, layer );
                this.layers.Add( document.Frame, layer );

            }
            else
            {
                TraceUtility.TraceWarning( "WpfTextView is null for document {0}", document.FileName ?? string.Empty);
            }
        }

        private void RemoveMarkers()
        {
            // Each layer is disposed before the dictionary is cleared, so no layer is dropped
            // while still live.
            foreach (TextMarkerLayer layer in layers.Values)
            {
                layer.Dispose();
            }

            layers.Clear();
        }

        private void RemoveMarkers(DocumentInfo documentInfo)
        {
            // The layer is disposed before its entry is removed.
            if (layers.TryGetValue(documentInfo.Frame, out TextMarkerLayer? layer))
            {
                layer.Dispose();
                layers.Remove(documentInfo.Frame);
            }
        }

        public void Dispose()
        {
        }
    
        void IPackageExtensionService.OnIdeInitialized()
        {
            TraceUtility.TraceInformation("Instantiating TextMarkerManager.");
            this.documentTable.DocumentOpened += this.OnDocumentOpened;
            this.documentTable.DocumentClosed += this.OnDocumentClosed;

            // Captured before subscribing to Changed, so the first options event compares against
            // the state at startup; the solution model is assumed non-null here.
            this.markersVisible = this.optionsService.EditorOptions.ShowTextMarkers;
            this.optionsService.EditorOptions.Changed += this.OnGeneralOptionsChanged;
            this.modelService.Solution!.Updated += this.OnSourceUpdated;
        }
    }
}

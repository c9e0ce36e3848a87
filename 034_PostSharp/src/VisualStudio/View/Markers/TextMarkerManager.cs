/*
 * Keeps one TextMarkerLayer per open editor window frame, adding layers when documents open and
 * disposing them when documents close, when the marker option is turned off, or before each full
 * rebuild. StartServiceAsync waits for initialization, records the current option value, adds
 * layers to documents already open, and only then subscribes to document, option and solution
 * events. All handlers share the layers dictionary and the markersVisible flag. New layers are
 * added only while a solution is loaded and has at least one aspect.
 */
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.Patterns.Collections;
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.View.Markers
{
    [ThreadAffine]
    [Aggregatable]
    internal sealed partial class TextMarkerManager : AsyncInitializedObject, IAsyncAutoStartService
    {
        // Indexed by IVsWindowFrame because some documents are not yet ready at load time
        // and the IVsWindowFrame seems the most stable object.
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private readonly AdvisableDictionary<IVsWindowFrame, TextMarkerLayer> layers = new AdvisableDictionary<IVsWindowFrame, TextMarkerLayer>();

        /// <summary>
        /// Last ShowTextMarkers value acted on; OnGeneralOptionsChanged compares against it so only
        /// a real change removes or rebuilds layers.
        /// </summary>
        private bool markersVisible;

        [Reference]
        private IDocumentTable DocumentTable { get; set; }

        [Reference]
        private IWorkspaceService WorkspaceService { get; set; }

        [Reference]
        private IEditorOptions EditorOptions { get; set; }

        protected override Task InitializeAsync( CancellationToken cancellationToken )
        {
            // Initialization has no work of its own; the token is only attached to an already
            // completed task.
            return Task.CompletedTask.WithCancellation( cancellationToken );
        }

        private void OnGeneralOptionsChanged( object sender, EventArgs e1 )
        {
            TraceUtility.TraceInformation( "Global options changed." );
            // Example: flag false and option now true rebuilds all layers; flag true and option
            // now false disposes them all; equal values do nothing.
            if ( this.markersVisible != this.EditorOptions.ShowTextMarkers )
            {
                if ( this.markersVisible )
                {
                    this.RemoveMarkers();
                }
                else
                {
                    this.RefreshTextMarkers();
                }
                this.markersVisible = this.EditorOptions.ShowTextMarkers;
            }
        }

        private void OnDocumentOpened( object sender, DocumentEventArgs e )
        {
            TraceUtility.TraceInformation( "Document opened." );
            if ( this.EditorOptions.ShowTextMarkers )
            {
                // Same no-aspect guard as RefreshTextMarkers and StartServiceAsync, so an opened
                // document gets no layer without aspects.
                if ( this.WorkspaceService.Solution == null || this.WorkspaceService.Solution.Aspects.Count == 0 )
                {
                    TraceUtility.TraceInformation( "Don't add markers: no aspect loaded." );
                    return;
                }

                this.AddMarkers( e.Document, immediate : true );
            }
        }

        private void OnDocumentClosed( object sender, DocumentEventArgs e )
        {
            TraceUtility.TraceInformation( "Document closed." );
            this.RemoveMarkers( e.Document );
        }

        private void OnSourceUpdated( object sender, EventArgs e )
        {
            // Any solution update rebuilds layers for every open document, not just changed ones.
            if ( this.EditorOptions.ShowTextMarkers )
            {
                this.RefreshTextMarkers();
            }
        }

        private void RefreshTextMarkers()
        {
            TraceUtility.TraceInformation( "Refreshing markers inside all opened documents." );
        
            // Removal runs before the aspect check, so a solution that loses all its aspects ends
            // with no layers at all.
            this.RemoveMarkers();
        
            if ( this.WorkspaceService.Solution == null || this.WorkspaceService.Solution.Aspects.Count == 0 )
            {
                TraceUtility.TraceInformation( "Don't add markers: no aspect loaded." );
                return;
            }

            foreach ( PsDocumentInfo document in this.DocumentTable.GetDocuments() )
            {
                this.AddMarkers( document, immediate : true );
            }
        }

        /// <summary>
        /// Add markers to a document.
        /// </summary>
        private void AddMarkers( PsDocumentInfo document, bool immediate )
        {
            TraceUtility.TraceInformation( "Adding markers to document {0}.", document );

            // A frame that already has a layer is skipped, so a repeated open event or start-up
            // pass never stacks a second layer on one window.
            if ( this.layers.ContainsKey( document.Frame ) )
                return;

            // A document whose text view is not ready gets no layer and only a warning; it is
            // picked up again only by a later refresh or open event.
            if ( document.WpfTextView.Value != null )
            {
                TextMarkerLayer layer = new TextMarkerLayer( document );

                if ( immediate )
                {
                    // Every caller in this class passes immediate true, so each new layer is
                    // updated before it is stored.
                    layer.Update();
                }

                this.layers.Add( document.Frame, layer );
            }
            else
            {
                TraceUtility.TraceWarning( "WpfTextView is null for document {0}", (string) document.FileName ?? string.Empty );
            }
        }

        /// <summary>
        /// Remove all markers.
        /// </summary>
        private void RemoveMarkers()
        {
            foreach ( TextMarkerLayer layer in this.layers.Values )
            {
                layer.Dispose();
            }
            // Cleared only after every layer is disposed, so no disposed layer stays reachable
            // through the dictionary.
            this.layers.Clear();
        }

        /// <summary>
        /// Remove markers from a single document.
        /// </summary>
        private void RemoveMarkers( PsDocumentInfo documentInfo )
        {
            // Closing a document that never got a layer does nothing.
            if ( this.layers.TryGetValue( documentInfo.Frame, out TextMarkerLayer layer ) )
            {
                layer.Dispose();
                this.layers.Remove( documentInfo.Frame );
            }
        }

        async Task IAsyncAutoStartService.StartServiceAsync()
        {
            await this.WhenInitializedAsync();

            TraceUtility.TraceInformation( "Instantiating TextMarkerManager." );


            // Set before any layer is added so the first options change compares against the
            // start-up state.
            this.markersVisible = this.EditorOptions.ShowTextMarkers;

            if ( this.markersVisible && this.WorkspaceService.Solution != null && this.WorkspaceService.Solution.Aspects.Count > 0 )
            {
                foreach ( PsDocumentInfo document in this.DocumentTable.GetDocuments() )
                {
                    this.AddMarkers( document, immediate : true );
                }
            }

            // Handlers attach after the initial pass; the frame check in AddMarkers keeps a later
            // open event for the same frame from adding a duplicate layer.
            this.DocumentTable.DocumentOpened += this.OnDocumentOpened;
            this.DocumentTable.DocumentClosed += this.OnDocumentClosed;
            this.EditorOptions.Changed += this.OnGeneralOptionsChanged;
            this.WorkspaceService.SolutionUpdated += this.OnSourceUpdated;
        }
    }
}

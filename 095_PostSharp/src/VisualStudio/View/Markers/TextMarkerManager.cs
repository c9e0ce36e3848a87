using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Classification;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.View.Markers
{
    /// <summary>
    /// Provides services dedicated to font color formats that represent text markers.
    /// </summary>
    [ThreadAffine]
    [Export( typeof ( IPackageExtensionService ) )]
    internal sealed class TextMarkerManager : IPackageExtensionService, IDisposable
    {


        [Import( typeof ( SVsServiceProvider ) )] [Reference] private IServiceProvider site;

        [Reference] private IQuickInfoBroker quickInfoBroker;
        [Reference] [Import] private ICodeParsingService codeParsingService;

        internal ICodeParsingService CodeParsingService => this.codeParsingService;

        internal IQuickInfoBroker QuickInfoBroker
            => this.quickInfoBroker ?? (this.quickInfoBroker = this.site.GetServiceChecked<SComponentModel, IComponentModel>().GetServiceChecked<IQuickInfoBroker>());

        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private AdvisableDictionary<IVsWindowFrame, TextMarkerLayer> layers
            = new AdvisableDictionary<IVsWindowFrame, TextMarkerLayer>();


        [Reference]
        [Import]
        private IDocumentTable documentTable;

        [Reference]
        [Import]
        private IModelService modelService;

        [Reference]
        [Import]
        private IOptionsService optionsService;

        private bool markersVisible;

        /// <summary>
        /// Occurs when a document is opened. Adds text markers to the document (<see cref="AddMarkers"/> method).
        /// </summary>
        /// <param name="sender">Object that raises the event. Not used.</param>
        /// <param name="e">Event argument.</param>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
        private void OnDocumentOpened( object sender, DocumentEventArgs e )
        {
            TraceUtility.TraceInformation( "Document opened." );

            if ( this.optionsService.EditorOptions.ShowTextMarkers )
            {
                if ( this.modelService.Solution.AspectClasses.Count == 0 )
                {
                    TraceUtility.TraceInformation( "Don't add markers: no aspect loaded." );
                }
                else
                {

                    EnvDTE.Project project = e.Document.ProjectInfo.VsHierarchy.ToDteProject();
                    if ( project != null )
                    {
                        string projectName = project.GetNameSafe();
                        if ( projectName != null && !this.modelService.Solution.Projects.Contains( projectName ) )
                        {
                            TraceUtility.TraceInformation( "Don't add markers: no aspects found in project {0}.", projectName );
                            return;
                        }
                    }

                    this.AddMarkers( e.Document, false );
                }
            }
        }

        /// <summary>
        /// Occurs when a document is closed. Remove text markers from the document.
        /// </summary>
        /// <param name="sender">Object that raises the event. Not used.</param>
        /// <param name="e">Event argument.</param>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
        private void OnDocumentClosed( object sender, DocumentEventArgs e )
        {
            TraceUtility.TraceInformation( "Document closed." );

            this.RemoveMarkers( e.Document );
        }

        /// <summary>
        /// Opens events on the model and on documents, and registers for events on <see cref="IOptionsService"/>.
        /// Should be called after IDE is initialized.
        /// </summary>
        void IPackageExtensionService.OnIdeInitialized()
        {
            TraceUtility.TraceInformation( "Instantiating TextMarkerManager." );

            this.documentTable.DocumentOpened += this.OnDocumentOpened;
            this.documentTable.DocumentClosed += this.OnDocumentClosed;
            this.markersVisible = this.optionsService.EditorOptions.ShowTextMarkers;

            this.optionsService.EditorOptions.Changed += this.OnGeneralOptionsChanged;

            this.modelService.Solution.Updated += this.OnSourceUpdated;
        }

        /// <summary>
        /// Occurs when the global options model changed. Refreshes text markers if <see cref="EditorOptions.ShowTextMarkers"/> changed.
        /// </summary>
        /// <param name="sender">Object that raises the event. Not used.</param>
        /// <param name="e1">Event argument.</param>
        [Dispatched]
        private void OnGeneralOptionsChanged( object sender, EventArgs e1 )
        {
            TraceUtility.TraceInformation( "Global options changed." );

            // Check if text markers were just added or removed.
            if ( this.markersVisible != this.optionsService.EditorOptions.ShowTextMarkers )
            {
                if ( this.markersVisible )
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

        /// <summary>
        /// Updates text markers (calls <see cref="RefreshTextMarkers"/> method). Occurs when a model was updated. 
        /// </summary>
        /// <param name="sender">Object that raises the event. Not used.</param>
        /// <param name="e">Event argument.</param>
        [Dispatched]
        private void OnSourceUpdated( object sender, EventArgs e )
        {
            if ( this.optionsService.EditorOptions.ShowTextMarkers )
            {
                this.RefreshTextMarkers();
            }
        }

        /// <summary>
        /// Refreshes text markers inside all opened documents. Previously added markers are removed 
        /// and text markers are added again (<see cref="AddMarkers"/> method).
        /// </summary>
        /// <remarks>
        /// The method is called when source code or the model was changed. It calls private method
        /// <see cref="AddMarkers"/> method.
        /// </remarks>
        private void RefreshTextMarkers()
        {
            TraceUtility.TraceInformation( "Refreshing markers inside all opened documents." );

            // Remove existing text markers.
            this.RemoveMarkers();


            if ( this.modelService.Solution == null || this.modelService.Solution.AspectClasses.Count == 0 )
            {
                TraceUtility.TraceInformation( "Don't add markers: no aspect loaded." );
                return;
            }

            foreach ( DocumentInfo document in this.documentTable.GetDocuments() )
            {
                this.AddMarkers( document, true );
            }
        }

        /// <summary>
        /// Adds text markers to a specified document. If markers already exist for the document's frame
        /// or if the view does not exist, method does nothing.
        /// </summary>
        /// <param name="document">The document.</param>
        /// <param name="immediate">Whether the markers should be updated immediately.</param>
        /// <remarks>
        /// This method is invoked when new documents are opened in solution and when the source
        /// code was changed or the model was updated (<see cref="RefreshTextMarkers"/> method is called). 
        /// </remarks>
        private void AddMarkers( DocumentInfo document, bool immediate )
        {
            TraceUtility.TraceInformation( "Adding markers to document {0}.", document );

            if ( this.layers.ContainsKey( document.Frame ) )
            {
                return;              
            }


            if (document.WpfTextView.Value != null)
            {
                TextMarkerLayer layer = new TextMarkerLayer(this, document, document.WpfTextView.Value);
                if (immediate)
                {
                    layer.UpdateAsync();
                }

                document.TextBuffer.Value.Set(layer);
                this.layers.Add(document.Frame, layer);
            }
            else
                TraceUtility.TraceWarning("WpfTextView is null for document {0}", document.FileName ?? string.Empty);

        }

        /// <summary>
        /// Removes all text markers.
        /// </summary>
        private void RemoveMarkers()
        {
            foreach ( TextMarkerLayer layer in this.layers.Values )
            {
                layer.Dispose();
            }
            this.layers.Clear();
        }

        /// <summary>
        /// Removes text markers for a specified document. Only if the text markers exist.
        /// </summary>
        /// <param name="documentInfo">The document.</param>
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes" )]
        private void RemoveMarkers( DocumentInfo documentInfo )
        {
            if ( this.layers.TryGetValue( documentInfo.Frame, out TextMarkerLayer layer ) )
            {
                layer.Dispose();
                this.layers.Remove( documentInfo.Frame );
            }
        }

        /// <summary>
        /// Releases all resources.
        /// </summary>
        public void Dispose() { }
    }
}

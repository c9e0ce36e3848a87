/*
 * Keeps one text marker layer per open file path and turns all of them on or off to follow the
 * editor's ShowTextMarkers option. Text views hand over new layers through OnTextViewCreated, file
 * renames move layers to their new paths, and Roslyn workspace events refresh or dispose them.
 * StartServiceAsync reads the option and subscribes the workspace and options handlers. Before it
 * runs, markersVisible is false, so a layer added then stays disabled until a later options change
 * turns markers on. The workspace and editor options are looked up from the service provider on
 * first use and then cached.
 */
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Threading;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Locator;
using PostSharp.VisualStudio.View.Documents;
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.View.Markers
{
    [ReaderWriterSynchronized]
    internal sealed class TextMarkerManager : AsyncInitializedObject, IAsyncAutoStartService, ITextViewEventsListener,
                                              IRenamedFilesEventsListener
    {
        /// <summary>
        /// Keyed by file path. Layers are held as references, and this manager disposes them itself
        /// in RemoveMarkers.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)] private AdvisableDictionary<string, TextMarkerLayer> layers;

        /// <summary>
        /// Last ShowTextMarkers value applied to the layers. OnGeneralOptionsChanged compares
        /// against it so layers are toggled only when the setting changes.
        /// </summary>
        private bool markersVisible;
        private VisualStudioWorkspace roslynWorkspace;
        private IEditorOptions editorOptions;

        protected override Task InitializeAsync(CancellationToken cancellationToken) => Task.CompletedTask.WithCancellation(cancellationToken);

        void ITextViewEventsListener.OnTextViewCreated(string filePath, TextMarkerLayer layer)
        {
            // A layer already stored for the same path is disposed and dropped first, so a path
            // never keeps two layers.
            this.RemoveMarkers(filePath);
            this.layers.Add(filePath, layer);
            if (this.markersVisible)
            {
                layer.Enable();
            }
        }

        /// <summary>
        /// For each index below count, moves the layer stored under oldNames[i] to newNames[i]. For
        /// example, count 1 with "a.cs" to "b.cs" rekeys that layer, and paths without a layer are
        /// skipped.
        /// </summary>
        void IRenamedFilesEventsListener.OnFilesRenamed(int count, string[] oldNames, string[] newNames)
        {
            for (var i = 0; i < count; i++)
            {
                if (this.layers.TryGetValue(oldNames[i], out var markerLayer))
                {
                    this.layers.Remove(oldNames[i]);
                    this.layers.Add(newNames[i], markerLayer);
                }
            }
        }

        private void OnRoslynDocumentActiveContextChanged(object sender, Microsoft.CodeAnalysis.DocumentActiveContextChangedEventArgs e)
        {
            // While markers are hidden there is nothing to redraw.
            if (!this.markersVisible)
            {
                return;
            }

            var document = this.RoslynWorkspace.CurrentSolution.GetDocument(e.NewActiveContextDocumentId);
            // The new context id may not resolve in the current solution, and then no layer is
            // touched.
            if (document == null)
            {
                return;
            }

            if (this.layers.TryGetValue(document.FilePath, out var markerLayer))
            {
                // Makes the file's layer recompute its enhanced spans for the newly active
                // context.
                markerLayer.InvalidateEnhancedSpans();
            }
        }

        private void OnRoslynDocumentClosed(object sender, Microsoft.CodeAnalysis.DocumentEventArgs e)
        {
            // Disposes the closed file's layer so the path is free for a fresh layer when the file
            // is reopened.
            this.RemoveMarkers(e.Document.FilePath);
        }

        /// <summary>
        /// The lookup happens only while the cached field is null. The setter can replace the
        /// cached workspace directly.
        /// </summary>
        private VisualStudioWorkspace RoslynWorkspace
        {
            get
            {
                if (this.roslynWorkspace == null)
                {
                    this.roslynWorkspace = this.ServiceProvider.GetMefService<VisualStudioWorkspace>();
                }

                return this.roslynWorkspace;
            }
            set
            {
                this.roslynWorkspace = value;
            }
        }

        private IEditorOptions EditorOptions
        {
            get
            {
                if (this.editorOptions == null)
                {
                    this.editorOptions = this.ServiceProvider.GetService<IEditorOptions>();
                }

                return this.editorOptions;
            }
            set
            {
                this.editorOptions = value;
            }
        }

        private void OnGeneralOptionsChanged(object sender, EventArgs __)
        {
            TraceUtility.TraceInformation("Global options changed.");

            // Acts only on a real change to ShowTextMarkers, so unrelated option changes do not
            // re-enable or disable every layer.
            if (this.markersVisible != this.EditorOptions.ShowTextMarkers)
            {
                this.markersVisible = this.EditorOptions.ShowTextMarkers;

                foreach (var markerLayer in this.layers.Values)
                {
                    if (this.markersVisible)
                    {
                        markerLayer.Enable();
                    }
                    else
                    {
                        markerLayer.Disable();
                    }                    
                }
            }
        }

        private void RemoveMarkers(string filePath)
        {
            // Paths without a layer are ignored. The layer is disposed before its entry is
            // removed.
            if (this.layers.TryGetValue(filePath, out var layer))
            {
                layer.Dispose();
                this.layers.Remove(filePath);
            }
        }

        async Task IAsyncAutoStartService.StartServiceAsync(CancellationToken cancellationToken)
        {
            // InitializeAsync completes at once unless the token is cancelled.
            await this.WhenInitializedAsync(cancellationToken);

            TraceUtility.TraceInformation("Instantiating TextMarkerManager.");

            // Register for ShowTextMarkers setting updates.
            this.markersVisible = this.EditorOptions.ShowTextMarkers;

            // Handlers are attached after markersVisible is set, so the first events see the
            // current setting.
            this.RoslynWorkspace.DocumentActiveContextChanged += this.OnRoslynDocumentActiveContextChanged;
            this.RoslynWorkspace.DocumentClosed += this.OnRoslynDocumentClosed;

            this.EditorOptions.Changed += this.OnGeneralOptionsChanged;
        }
    }
}

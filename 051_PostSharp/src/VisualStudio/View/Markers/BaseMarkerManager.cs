/*
 * Keeps editor text markers in step with open documents, a visibility option and solution model
 * updates, leaving the drawing of markers to subclasses. The constructor resolves the services and
 * subscribes to document open and close, option changes and solution updates, and each handler
 * ends in the abstract AddMarkers or RemoveMarkers. Solution updates are timestamped and the
 * rebuild is posted through the UI service.
 */
using System;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;

namespace PostSharp.VisualStudio.View.Markers
{
    public abstract class BaseMarkerManager
    {
        /// <summary>
        /// Last visibility state acted on; comparing it with the option tells a real toggle from
        /// any other options change.
        /// </summary>
        bool markersVisible;

        private readonly DocumentTable documentTable;
        private readonly IModelService modelService;
        private readonly IOptionsService optionsService;
        private readonly IUIService uiService;


        /// <summary>
        /// Both timestamps start at MinValue, so the first posted refresh is not skipped.
        /// </summary>
        private DateTime lastTimeSourceUpdated = DateTime.MinValue;
        private DateTime lastTimeMarkerRefreshed = DateTime.MinValue;

        protected BaseMarkerManager(IServiceProvider site)
        {
            ServiceProviderHelper.GetService(site, out optionsService);
            ServiceProviderHelper.GetService(site, out modelService);
            ServiceProviderHelper.GetService(site, out uiService);
            this.markersVisible = optionsService.GeneralOptions.ShowTextMarkers;


            documentTable = new DocumentTable(site);
            documentTable.DocumentOpened += OnDocumentOpened;
            documentTable.DocumentClosed += OnDocumentClosed;

            optionsService.GeneralOptions.Changed += OnGeneralOptionsChanged;
            modelService.Solution.Updated += OnSourceUpdated;

        }

        private void OnGeneralOptionsChanged(object sender, EventArgs e1)
        {
            // When markers were shown they are removed; otherwise they are rebuilt for every open
            // document.
            if (this.markersVisible != optionsService.GeneralOptions.ShowTextMarkers)
            {

                if (this.markersVisible)
                {
                    this.RemoveMarkers();
                }
                else
                {
                    this.RefreshTextMarkers();
                }

                this.markersVisible = optionsService.GeneralOptions.ShowTextMarkers;
            }

        }

        [ExceptionHandler]
        private void OnDocumentOpened(object sender, DocumentEventArgs e)
        {
            // No markers are added while the solution has no aspect classes.
            if (optionsService.GeneralOptions.ShowTextMarkers 
                && modelService.Solution.AspectClasses.Count > 0)
            {
                this.AddMarkers(e.Document, false);
            }
        }

        [ExceptionHandler]
        private void OnDocumentClosed(object sender, DocumentEventArgs e)
        {
            this.RemoveMarkers(e.Document);
        }

        private void OnSourceUpdated(object sender, EventArgs e)
        {
            this.lastTimeSourceUpdated = DateTime.Now;
            uiService.BeginInvoke( new Action(OnSourceUpdatedImpl) ) ;
        }

        private void OnSourceUpdatedImpl()
        {
            // Skips queued refreshes made stale: after three quick updates, the first callback
            // stamps a refresh time later than all three, so the other two return here.
            if (this.lastTimeSourceUpdated < this.lastTimeMarkerRefreshed) return;
            this.lastTimeMarkerRefreshed = DateTime.Now;

            if (optionsService.GeneralOptions.ShowTextMarkers)
            {
                RefreshTextMarkers();
            }
        }

        private void RefreshTextMarkers()
        {
            // Markers are cleared first, so documents end up with none when the solution is null
            // or has no aspect classes.
            RemoveMarkers();


            if (modelService.Solution == null || modelService.Solution.AspectClasses.Count == 0) return;


            if (this.documentTable.Documents != null)
            {
                foreach (DocumentInfo document in this.documentTable.Documents)
                {
                    this.AddMarkers(document, true);
                }
            }
        }

        /// <summary>
        /// immediate is true for the bulk refresh and false for a single newly opened document.
        /// </summary>
        protected abstract void AddMarkers(DocumentInfo document, bool immediate);

        protected abstract void RemoveMarkers();
        protected abstract void RemoveMarkers(DocumentInfo document);
    }
}

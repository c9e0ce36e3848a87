/*
 * Creates a left-margin text marker for each enhanced code element that has a known text range in
 * an open document, and keeps the resulting marker consumers so they can be removed later. Each
 * consumer is indexed in two places. One is a map keyed by its element's full code name, where the
 * first consumer for a name wins. The other is a list under the document's window frame. Removal
 * works for one frame or for all frames, and disposes the consumers and drops their name entries.
 */
using System;
using System.Collections.Generic;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using PostSharp.VisualStudio.View.Markers;

namespace PostSharp.VisualStudio.v9
{
    internal class MarkerManager : BaseMarkerManager
    {
        /// <summary>
        /// Maps a code element's full name to the first consumer registered for it. A later
        /// consumer with the same name is not stored here, but it is still tracked under its frame.
        /// </summary>
        private readonly Dictionary<string, AspectMarkerConsumer> codeConsumers = new Dictionary<string, AspectMarkerConsumer>();
        /// <summary>
        /// Consumers grouped by the window frame of the document they were created for. The remove
        /// methods walk these lists.
        /// </summary>
        private readonly Dictionary<IVsWindowFrame, IList<AspectMarkerConsumer>> consumers = new Dictionary<IVsWindowFrame, IList<AspectMarkerConsumer>>();
        private readonly ICodeParsingService codeService;
        private readonly IServiceProvider site;
        public MarkerManager(IServiceProvider site)
            : base(site)
        {
            this.site = site;
            ServiceProviderHelper.GetService(site, out codeService);
        }
        protected override void AddMarkers(DocumentInfo document, bool immediate)
        {
            var codeElements = codeService.GetEnhancedCodeElements(document.FileCodeModel);

            foreach (EnhancedCodeElement element in codeElements)
            {
                // Elements without a range are skipped, so they get no marker and no tracked
                // consumer.
                if (element.TextBufferRange != null)
                {
                    var textBufferRange = element.TextBufferRange;
                    AspectMarkerConsumer consumer = new AspectMarkerConsumer(site, element, document);
                    IVsTextLineMarker[] marker = new IVsTextLineMarker[1];

                    int result = document.Lines.CreateLineMarker(LeftMarginMarker.ID, textBufferRange.Line - 1,
                                                        textBufferRange.StartColumn - 1, textBufferRange.Line - 1,
                                                        textBufferRange.EndColumn - 1, consumer, marker);

                    // The marker is attached to its consumer and tracked only when creation
                    // succeeds. On failure nothing is recorded for this element.
                    if (ErrorCodes.Succeeded(result))
                    {
                        consumer.SetMarker(marker[0]);
                        if (!codeConsumers.ContainsKey(consumer.EnhancedCodeElement.CodeFullName))
                        {
                            codeConsumers.Add(consumer.EnhancedCodeElement.CodeFullName, consumer);    
                        }
                        IList<AspectMarkerConsumer> list;

                        if (consumers.TryGetValue(document.Frame, out list))
                        {
                            list.Add(consumer);
                        }
                        else
                        {
                            list = new List<AspectMarkerConsumer> {consumer};
                            consumers.Add(document.Frame, list);
                        }
                    }
                }
            }
        }
        protected override void RemoveMarkers(DocumentInfo doc)
        {
            IList<AspectMarkerConsumer> list;
            if (consumers.TryGetValue(doc.Frame, out list))
            {
                // The frame's entry is dropped before its consumers are disposed, so the frame no
                // longer lists them.
                consumers.Remove(doc.Frame);
                RemoveMarkers(list);
            }
        }
        private void RemoveMarkers(IList<AspectMarkerConsumer> cs)
        {
            foreach (var consumer in cs)
            {
                codeConsumers.Remove(consumer.EnhancedCodeElement.CodeFullName);
                consumer.Dispose();
            }
        }
        protected override void RemoveMarkers()
        {
             // The dictionary is cleared only after the loop, because removing entries inside the
             // foreach would invalidate its enumerator.
             foreach (var list in consumers)
             {
                 RemoveMarkers(list.Value);
             }
            consumers.Clear();
        }
    }
}

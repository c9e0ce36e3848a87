/*
 * Supplies Visual Studio Quick Info tooltip content for code elements that the text marker layer
 * knows about. On each session it checks the tooltip option, finds the marker layer for the
 * session's view and looks up the element and span under the trigger point. It then either hands
 * off to the subclass's mouse tracking or builds a panel from the content provider's elements.
 * Subclasses choose the container panel and whether mouse tracking is needed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickInfo;
using PostSharp.VisualStudio.View.Markers;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using System.Threading;
using PostSharp.VisualStudio.Resources;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    [ThreadAffine]
    internal abstract class QuickInfoSource : IQuickInfoSource, IDisposable
    {
        [Import, Reference]
        private IQuickInfoContentProvider quickInfoContentProvider;

        [Import]
        [Reference]
        private IOptionsService optionsService;


        public void AugmentQuickInfoSession( IQuickInfoSession session, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan )
        {

            // The out span must be assigned before any early return, so sessions that end early
            // report no applicable span.
            applicableToSpan = null;

            if (!this.optionsService.EditorOptions.ShowTooltips)
            {
                return;
            }

            TextMarkerLayer textMarkerLayer = TextMarkerLayer.GetLayer(session.TextView);

            if (textMarkerLayer == null)
                return;

            SnapshotPoint? triggerPoint = session.GetTriggerPoint(session.TextView.TextSnapshot);
            if (!triggerPoint.HasValue)
                return;

            EnhancedCodeElement element;
            // Fills both the element and the span that the tooltip applies to; a null element
            // means nothing enhanced sits at this position.
            textMarkerLayer.GetEnhancedCodeElementAtPosition(triggerPoint.Value.Position, out element, out applicableToSpan);
            if (element == null)
                return;

            // Mouse tracking only replaces immediate content when the subclass asks for it and the
            // session itself tracks the mouse.
            if (this.RequiresMouseTracking && session.TrackMouse)
            {
                this.EnableMouseTracking(session, applicableToSpan, triggerPoint.Value);
            }
            else
            {
                StackPanel panel = this.CreateStackPanel();
                // Passing session.Dismiss lets the produced content close the tooltip itself; the
                // token is never cancelled.
                foreach (UIElement item in quickInfoContentProvider.GetQuickInfoContent(element, session.Dismiss, true, CancellationToken.None))
                {
                    ((FrameworkElement)item).Loaded += (o, a) =>
                    {
                        // Walks up from the loaded item and restyles each ListBoxItem ancestor,
                        // stopping at the ListBox named "lbItems" so that list and anything above
                        // it keep their own style.
                        for (DependencyObject parent = VisualTreeHelper.GetParent((DependencyObject)o); parent != null; parent = VisualTreeHelper.GetParent(parent))
                        {
                            if (parent is ListBox && ((ListBox)parent).Name == "lbItems")
                            {
                                break;
                            }
                            else if (parent is ListBoxItem)
                            {
                                ((ListBoxItem)parent).Style = (Style)XamlResources.Instance["NoHighlightListBoxItemStyle"];
                            }
                        }
                    };
                    panel.Children.Add(item);
                }
                // All items go into the session as one panel, not as separate entries.
                quickInfoContent.Add(panel);
            }
        }

        protected abstract StackPanel CreateStackPanel();
        protected abstract bool RequiresMouseTracking { get; }

        /// <summary>
        /// Does nothing by default; subclasses that return true from RequiresMouseTracking override
        /// it.
        /// </summary>
        protected virtual void EnableMouseTracking( IQuickInfoSession session, ITrackingSpan applicableToSpan, SnapshotPoint point )
        {
        }

        

        // Empty implementations

        public void Dispose()
        {
        }

    }
}

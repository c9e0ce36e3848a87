/*
 * Underlines code elements with an adornment in the editor and shows custom quick-info content
 * when the pointer rests on one. AugmentQuickInfoSession asks the view's TextMarkerLayer for the
 * element under the trigger point. A mouse-tracked session is replaced by a non-tracking one that
 * carries a QuickInfoTracker, so the editor calls AugmentQuickInfoSession again, now taking the
 * content path. The tracker watches mouse moves on the view and dismisses the session once the
 * pointer leaves both the marker and the tooltip. OnSessionDismissed then disposes the tracker,
 * which unhooks the mouse handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using System.Windows.Controls;
using System.Windows;
using EnvDTE;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Diagnostics;

namespace PostSharp.VisualStudio.v10
{
    internal class QuickInfoSource : IQuickInfoSource
    {
        /// <summary>
        /// Resolved from the site on the first content request and reused for every later session
        /// of this source.
        /// </summary>
        private IQuickInfoContentService quickInfoContentService;
        private readonly IServiceProvider site;
        private readonly QuickInfoSourceProvider parent;

        public QuickInfoSource(IServiceProvider site, QuickInfoSourceProvider parent)
        {
            this.site = site;
            this.parent = parent;
        }

        [ExceptionHandler]
        public void AugmentQuickInfoSession(IQuickInfoSession session, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan)
        {
            // Cleared first so that each early return reports no applicable span and adds no
            // content.
            applicableToSpan = null;

            // Get the marker adornment layer.
            TextMarkerLayer textMarkerLayer = TextMarkerLayer.GetLayer(session.TextView);

            if (textMarkerLayer == null)
                return;

            // The trigger point can be absent when it cannot be mapped onto the current snapshot;
            // then there is nothing to look up.
            SnapshotPoint? atn = session.GetTriggerPoint(session.TextView.TextSnapshot);
            if (!atn.HasValue)
                return;

            EnhancedCodeElement symbol;

            // Get the symbol at the current mouse position.
            textMarkerLayer.GetEnhancedCodeElementAtCursor(atn.Value.Position, out symbol, out applicableToSpan);

            if (symbol == null)
                return;

            // The editor's own mouse tracking is swapped for QuickInfoTracker, which keeps the
            // tooltip open while the pointer moves from the marker onto the tooltip;
            // QuickInfoTracker refuses tracked sessions, so a new session with trackMouse false is
            // needed.
            if (session.TrackMouse)
            {
                // Re-create the session.
                session.Dismiss();

                // Opening the replacement session at the same position makes the editor call
                // AugmentQuickInfoSession again, where TrackMouse is now false and the content
                // branch below runs.
                IQuickInfoSession session2 = parent.QuickInfoBroker.CreateQuickInfoSession(session.TextView,
                                                                                           session.TextView.TextSnapshot.CreateTrackingPoint(atn.Value.Position,
                                                                                                                                             PointTrackingMode.Positive),
                                                                                           false);

                session2.QuickInfoContent.AddRange(session.QuickInfoContent);

                // The tracker is stored in the session properties so OnSessionDismissed can find
                // and dispose it; it must be attached before Start.
                session2.Properties.AddProperty(typeof(QuickInfoTracker), new QuickInfoTracker(session2));
                session2.Dismissed += OnSessionDismissed;

                session2.Start();
                // The dismissed original session contributes no span; the replacement session
                // supplies its own.
                applicableToSpan = null;
                return;
            }

            // Delegate to the provider of content for this kind of symbol.
            if (quickInfoContentService == null)
                ServiceProviderHelper.GetService<IQuickInfoContentService>(this.site, out this.quickInfoContentService);

            StackPanel stackPanel = new StackPanel();

            // session.Dismiss is handed to the content provider so the returned elements can close
            // their own tooltip.
            foreach (UIElement element in this.quickInfoContentService.GetQuickInfoContent(symbol, session.Dismiss))
            {
                stackPanel.Children.Add(element);
            }

            quickInfoContent.Add(stackPanel);
        }

        [ExceptionHandler]
        private static void OnSessionDismissed(object sender, EventArgs e)
        {
            IQuickInfoSession session = (IQuickInfoSession)sender;
            QuickInfoTracker tracker;

            // Sessions created without a tracker have no such property, and are ignored.
            if (session.Properties.TryGetProperty(typeof(QuickInfoTracker), out tracker))
            {
                tracker.Dispose();
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Its life runs from the constructor's MouseMove subscription until Dispose, which
    /// OnSessionDismissed calls.
    /// </summary>
    internal class QuickInfoTracker : IDisposable
    {
        private readonly IQuickInfoSession session;
        private readonly IWpfTextView view;

        public QuickInfoTracker(IQuickInfoSession session)
        {
            if (session.TrackMouse)
            {
                throw new InvalidOperationException("Cannot use a QuickInfoTracker on a mouse-tracked session.");
            }

            this.view = (IWpfTextView)session.TextView;
            this.session = session;

            this.view.VisualElement.MouseMove += this.OnMouseMove;
        }

        [ExceptionHandler]
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Check we're in a state that is useful.
            if (!session.TrackMouse &&
                session.ApplicableToSpan != null &&
                session.Presenter != null &&
                this.view != null &&
                this.view.TextViewLines != null &&
                this.view.TextSnapshot != null &&
                this.view.VisualElement != null)
            {
                // Get the location of the mouse in both the element containing the text marker,
                // and the bounds of the text marker adornment itself.
                UIElement element = ((IPopupIntellisensePresenter)session.Presenter).SurfaceElement;

                if (element != null)
                {
                    // Get the marker geometry.

                    SnapshotSpan spanOfNode = session.ApplicableToSpan.GetSpan(this.view.TextSnapshot);
                    Rect geometryBounds = this.view.TextViewLines.GetMarkerGeometry(new SnapshotSpan(this.view.TextSnapshot, spanOfNode)).Bounds;
                    Point mousePositionOverMarker = e.GetPosition(this.view.VisualElement);
                    // The pointer position is relative to the visual element, while marker
                    // geometry is in text-rendering coordinates; adding the viewport offsets
                    // brings both into the same space.
                    mousePositionOverMarker.Offset(this.view.ViewportLeft, this.view.ViewportTop);

                    Trace.TraceInformation("Moused moved. Position relative to the marker: {0}. Marker bounds: {1}.",
                                           mousePositionOverMarker, geometryBounds);

                    // Dismiss the quick info if the mouse is no longer over the marker or the tooltip
                    // (represented by 'element').
                    if (
                        !(
                            geometryBounds.Left < mousePositionOverMarker.X &&
                            geometryBounds.Right > mousePositionOverMarker.X &&
                            geometryBounds.Top < mousePositionOverMarker.Y &&
                            geometryBounds.Bottom > mousePositionOverMarker.Y - 18
                        )
                    )
                    {
                        // Reached only when the pointer is outside the marker box, which is strict
                        // on each side but reaches 18 units past the bottom; e.g. with Top 40 and
                        // Bottom 56, a pointer at Y 70 counts as inside because 56 > 52.
                        Point positionInToolTip = e.GetPosition(element);

                        // The tooltip gets a tolerance of 5 units on the left, right and bottom,
                        // and 10 above, so crossing the gap between marker and tooltip does not
                        // dismiss it.
                        if (positionInToolTip.X < -5 ||
                            positionInToolTip.Y < -10 ||
                            positionInToolTip.X > element.RenderSize.Width + 5 ||
                            positionInToolTip.Y > element.RenderSize.Height + 5)
                        {
                            Trace.TraceInformation("Mouse outside the tooltip and marker geometry. Dismissing the tooltip session.");
                            this.session.Dismiss();
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            // Without this unsubscription the view would keep the tracker alive and keep calling
            // Dismiss on an ended session.
            this.view.VisualElement.MouseMove -= this.OnMouseMove;
        }
    }
}

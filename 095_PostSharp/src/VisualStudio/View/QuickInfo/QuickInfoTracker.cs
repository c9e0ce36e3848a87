using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using System;
using System.Linq;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using System.Windows.Media;
using System.Windows;

using Microsoft.VisualStudio.Text.Editor;
using System.Windows.Input;
using PostSharp.Settings.Sys;

using PostSharp.Patterns.Model;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    // This class strives at
    // (a) ensuring that the tooltip session will be persistent while the mouse is over the marker geometry or the tooltip.
    // (b) dismissing the tooltip session when the mouse moves away from the marker and the tooltip.
    // This class is necessary because the Microsoft.VisualStudio.Editor does not offer
    // the possibility to show persistent tooltip sessions with custom content (only persistent squiggle sessions).
    [ThreadAffine]
    internal class QuickInfoTracker : IDisposable
    {
        [Reference]
        private readonly IQuickInfoSession session;

        [Reference]
        private readonly IWpfTextView view;

        public QuickInfoTracker(IQuickInfoSession session)
        {
            if (session.TrackMouse)
                throw new InvalidOperationException("Cannot use a QuickInfoTracker on a mouse-tracked session.");

            this.view = (IWpfTextView)session.TextView;
            this.session = session;
            this.view.VisualElement.MouseMove += this.OnMouseMove;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (e == null
                || this.session.TrackMouse
                || this.session.ApplicableToSpan == null
                || this.session.Presenter == null
                || this.view == null
                || this.view.TextViewLines == null
                || this.view.TextSnapshot == null
                || this.view.VisualElement == null)
                return;

            UIElement tooltipUi = ((IPopupIntellisensePresenter)this.session.Presenter).SurfaceElement;
            if (tooltipUi == null)
                return;

            var quickInfoSpan = this.session.ApplicableToSpan.GetSpan(this.view.TextSnapshot);
            Geometry markerGeometry = this.view.TextViewLines.GetMarkerGeometry(new SnapshotSpan(this.view.TextSnapshot, quickInfoSpan));
            if (markerGeometry == null)
                return;

            Rect markerGeometryBounds = markerGeometry.Bounds;
            Point position = e.GetPosition(this.view.VisualElement);
            position.Offset(this.view.ViewportLeft, this.view.ViewportTop);
            TraceUtility.TraceInformation("Moused moved. Position relative to the marker: {0}. Marker bounds: {1}.", position, markerGeometryBounds);
            if (markerGeometryBounds.Left < position.X
                && markerGeometryBounds.Right > position.X
                && markerGeometryBounds.Top < position.Y
                && markerGeometryBounds.Bottom > position.Y - 18)
                return;

            Point posOverToolTip = e.GetPosition(tooltipUi);
            if (posOverToolTip.X < -5
                || posOverToolTip.Y < -10
                || posOverToolTip.X > tooltipUi.RenderSize.Width + 5
                || posOverToolTip.Y > tooltipUi.RenderSize.Height + 5)
            {
                TraceUtility.TraceInformation("Mouse outside the tooltip and marker geometry. Dismissing the tooltip session.");
                this.session.Dismiss();
            }
        }

        // Unhook the events we've previously subscribed to.
        public void Dispose()
        {
            this.view.VisualElement.MouseMove -= this.OnMouseMove;
        }
    }
}

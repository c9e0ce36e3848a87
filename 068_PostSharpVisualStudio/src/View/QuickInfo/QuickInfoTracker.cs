/*
 * Keeps a Quick Info session open while the pointer stays over the text span the session applies
 * to, or near its popup, and dismisses the session once the pointer leaves both. The constructor
 * subscribes to the view's MouseMove event and Dispose unsubscribes, so each tracker needs
 * disposing to detach its handler from the view.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    [ThreadAffine]
    internal class QuickInfoTracker : IDisposable
    {
        [Reference]
        private readonly IQuickInfoSession session;

        [Reference]
        private readonly IWpfTextView view;

        public QuickInfoTracker( IQuickInfoSession session )
        {
            // Only sessions without mouse tracking are accepted; the handler also re-checks the
            // flag and does nothing while it is set.
            if ( session.TrackMouse )
            {
                throw new InvalidOperationException( "Cannot use a QuickInfoTracker on a mouse-tracked session." );
            }

            // The cast throws if the session's view is not a WPF text view.
            this.view = (IWpfTextView) session.TextView;
            this.session = session;
            this.view.VisualElement.MouseMove += this.OnMouseMove;
        }

        private void OnMouseMove( object sender, MouseEventArgs e )
        {
            if ( e == null || this.session.TrackMouse )
            {
                return;
            }

            // Get the visual element.
            if ( this.session.ApplicableToSpan == null ||
                 this.session.Presenter == null ||
                 this.view == null ||
                 this.view.TextViewLines == null ||
                 this.view.TextSnapshot == null ||
                 this.view.VisualElement == null )
            {
                return;
            }

            // Get the tooltip element.
            UIElement tooltip = ( (IPopupIntellisensePresenter) this.session.Presenter ).SurfaceElement;

            if ( tooltip == null )
            {
                return;
            }

            // Get the marker rectangle.
            SnapshotSpan markerSpan = this.session.ApplicableToSpan.GetSpan( this.view.TextSnapshot );

            // A null geometry ends the handler without dismissing the session.
            Geometry markerShape = this.view.TextViewLines.GetMarkerGeometry( new SnapshotSpan( this.view.TextSnapshot, markerSpan ) );

            if ( markerShape == null )
            {
                return;
            }

            Rect markerRect = markerShape.Bounds;

            // Get the mouse position relative to the view.
            Point viewPoint = e.GetPosition( (IInputElement) this.view.VisualElement );
            // Shifts the pointer into the same coordinates as the marker geometry, so pointer (10,
            // 20) with the viewport top at 300 becomes (10, 320).
            viewPoint.Offset( this.view.ViewportLeft, this.view.ViewportTop );

            TraceUtility.TraceInformation( "Moused moved. Position relative to the marker: {0}. Marker bounds: {1}.", viewPoint, markerRect );

            // If we are above the marker, do not dismiss.
            if ( markerRect.Left < viewPoint.X && markerRect.Right > viewPoint.X &&
                 markerRect.Top < viewPoint.Y && ( markerRect.Bottom ) > ( viewPoint.Y - 18 /* do not know why :( */ ) )
            {
                // The test extends the marker 18 units downward, and its comparisons are strict,
                // so a point exactly on an edge counts as outside.
                return;
            }

            // If we are outside the tooltip, dismiss.
            Point tooltipPoint = e.GetPosition( tooltip );

            // Allows 5 units of slack left, right and below the tooltip and 10 above it, so with a
            // 200-wide tooltip X 204 keeps it open and X 206 dismisses it.
            if ( tooltipPoint.X < -5 || tooltipPoint.Y < -10 || tooltipPoint.X > tooltip.RenderSize.Width + 5 || tooltipPoint.Y > tooltip.RenderSize.Height + 5 )
            {
                TraceUtility.TraceInformation( "Mouse outside the tooltip and marker geometry. Dismissing the tooltip session." );

                this.session.Dismiss();
            }
        }

        public void Dispose()
        {
            this.view.VisualElement.MouseMove -= this.OnMouseMove;
        }
    }
}

/*
 * Builds Quick Info tooltip content for the code element under a point in a text view. It returns
 * a (null, null) pair when no tooltip applies. The base class checks initialization and editor
 * options, then finds the element through the view's enhanced span provider. It asks the content
 * provider for that element's items and stacks them in one panel. Subclasses adapt the result to a
 * specific Quick Info interface.
 */
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickInfo;
using PostSharp.VisualStudio.View.Markers;
using System;
using System.Threading;
using System.Threading.Tasks;
using ITextView = Microsoft.VisualStudio.Text.Editor.ITextView;


namespace PostSharp.VisualStudio.View.QuickInfo
{
    [Immutable]
    abstract class BaseQuickInfoSource : AsyncInitializedObject
    {
        [Reference] private IQuickInfoContentProvider QuickInfoContentProvider { get; set; }

        private IEditorOptions EditorOptions { get; set; }

        /// <summary>
        /// Every early exit returns (null, null), so callers can test content for null to mean "no
        /// tooltip".
        /// </summary>
        protected async ValueTask<(ITrackingSpan span, object content)> GetQuickInfoItemAsync(
            ITextView textView, SnapshotPoint? snapshotPoint,
            Action dismissAction,
            CancellationToken cancellationToken)
        {
            // Until asynchronous initialization finishes, no tooltip is produced instead of
            // waiting for it.
            if (!this.IsInitialized)
            {
                return (null, null);
            }

            if (!this.EditorOptions.ShowTooltips)
            {
                return (null, null);
            }

            if (snapshotPoint == null)
            {
                return (null, null);
            }

            var provider = EnhancedSpanProvider.GetProvider(textView);

            // Views without an attached enhanced span provider get no tooltip.
            if (provider == null)
            {
                return (null, null);
            }

            (var elem, var trackingSpan) =
                await provider.GetEnhancedCodeElementAtPositionAsync(snapshotPoint.Value.Position, cancellationToken);

            if (elem == null)
            {
                return (null, null);
            }

            var content = new QuickInfoStackPanel();
            // Each returned item is cast to UIElement, so an item of any other type throws
            // InvalidCastException.
            foreach (var item in await this.QuickInfoContentProvider.GetQuickInfoContentAsync(elem, dismissAction, true, cancellationToken))
            {
                content.Children.Add((System.Windows.UIElement) item);
            }

            // The tracking span tells the caller which text range the tooltip belongs to.
            return (trackingSpan, content);
        }
    }
}

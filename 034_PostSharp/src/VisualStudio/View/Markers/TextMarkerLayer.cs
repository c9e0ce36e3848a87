/*
 * Draws a thin underline beneath each code span supplied by an EnhancedSpanProvider in a WPF text
 * view. The line is solid when any aspect on the span is a transformation and dotted otherwise. A
 * redraw is started by a provider span change, by expanding outlining regions, or by an Update
 * call. Each redraw cancels the one before it through a shared CancellationTokenSource, so an
 * older pass stops before drawing once a newer one has started. The adornment layer and the
 * outlining manager are fetched on first use and cached in fields. Spans from an outdated snapshot
 * or inside collapsed regions are skipped.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Outlining;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PostSharp.VisualStudio.View.Markers
{
    [ThreadAffine]
    internal partial class TextMarkerLayer : IDisposable
    {
        /// <summary>
        /// Token source of the most recent redraw pass; each AddAdornments call cancels it and then
        /// replaces it.
        /// </summary>
        [Reference]
        private CancellationTokenSource previousTaskCancellationSource;

        [Reference]
        private readonly EnhancedSpanProvider enhancedSpanProvider;

        [Reference, Required]
        private IWpfTextView view;

        /// <summary>
        /// The "PostSharp" adornment layer, resolved on the first redraw; while it stays null,
        /// every later pass tries to fetch it again.
        /// </summary>
        [Reference]
        private IAdornmentLayer layer;

        /// <summary>
        /// Fetched in IsInCollapsedRegion, which also subscribes to RegionsExpanded; set back to
        /// null after an ObjectDisposedException so the next call fetches a new one.
        /// </summary>
        [Reference]
        private IOutliningManager outliningManager;

        [Reference]
        private AsyncRef<IOutliningManagerService> outliningManagerService { get; set; }

        /// <summary>
        /// Reports false whenever no outlining manager can be obtained, so spans are then drawn
        /// even if their text is folded.
        /// </summary>
        private bool IsInCollapsedRegion(SnapshotSpan snapshotSpan)
        {
            if ( !this.outliningManagerService.IsAvailable )
            {
                return false;
            }

            if ( this.outliningManager == null )
            {
                // Subscribing here means expanding a region redraws the markers that were skipped
                // while it was collapsed.
                this.outliningManager = this.outliningManagerService.Value.GetOutliningManager( this.view );

                if ( this.outliningManager != null )
                {
                    this.outliningManager.RegionsExpanded += this.OnRegionsExpanded;
                }
            }

            if ( this.outliningManager == null )
            {
                return false;
            }

            try
            {
                return this.outliningManager.GetCollapsedRegions( snapshotSpan, true ).Any();
            }
            catch ( ObjectDisposedException )
            {
                // Clearing the disposed manager makes the next call fetch and subscribe to a fresh
                // one instead of failing again.
                this.outliningManager = null;
                return false;
            }
        }

        /// <summary>
        /// Nothing is drawn here; the first pass runs when the provider raises Changed or Update is
        /// called.
        /// </summary>
        public TextMarkerLayer( [Required] PsDocumentInfo document )
        {
            this.view = document.WpfTextView.Value;
            this.enhancedSpanProvider = new EnhancedSpanProvider(document);
            this.ImportOutliningManagerService();

            this.enhancedSpanProvider.Changed += this.OnSpansChanged;
        }

        public void Update()
        {
            // Existing markers are removed at once, before the new asynchronous pass has its
            // spans.
            this.layer?.RemoveAllAdornments();
            this.AddAdornments();
        }

        public void Dispose()
        {
            this.layer?.RemoveAllAdornments();
            this.enhancedSpanProvider?.Dispose();

            if ( this.outliningManager != null )
            {
                try
                {
                    this.outliningManager.RegionsExpanded -= this.OnRegionsExpanded;
                }
                catch ( ObjectDisposedException )
                {
                    // This exception was raised once when running the UI application server.
                }
            }
        }

        private void OnRegionsExpanded( object sender, RegionsExpandedEventArgs e )
        {
            this.AddAdornments();
        }

        private void OnSpansChanged( object sender, EventArgs e )
        {
            this.AddAdornments();
        }

        private void AddAdornments()
        {
            // An older pass still awaiting spans sees this cancellation at its next check and
            // returns without adding lines.
            this.previousTaskCancellationSource?.Cancel();

            this.previousTaskCancellationSource = new CancellationTokenSource();

            // The task is not awaited, so the caller returns as soon as the pass reaches its first
            // await.
            this.AddAdornmentsAsync( this.previousTaskCancellationSource.Token );
        }

        private async Task AddAdornmentsAsync( CancellationToken cancellationToken )
        {
            if ( cancellationToken.IsCancellationRequested )
            {
                return;
            }

            try
            {
                if ( this.layer == null )
                {
                    try
                    {
                        this.layer = this.view.GetAdornmentLayer( "PostSharp" );
                    }
                    catch
                    {
                        this.layer = null;
                    }

                    if ( this.layer == null )
                    {
                        TraceUtility.TraceError( "Cannot get the adornment layer named '{0}'.", "PostSharp" );
                        return;
                    }
                }

                var textSnapshot = this.view.TextBuffer.CurrentSnapshot;

                if ( textSnapshot == null )
                {
                    TraceUtility.TraceWarning( $"{nameof(textSnapshot)} is null" );
                    return;
                }

                // Control may resume after the view has changed, which is why each span's snapshot
                // version is checked below.
                var spans = await this.enhancedSpanProvider.GetEnhancedSpansAsync( textSnapshot, cancellationToken );

                // Clearing after the await rather than before keeps the old markers visible while
                // new spans are computed.
                this.layer.RemoveAllAdornments();

                if ( spans == null || spans.Count == 0 )
                {
                    TraceUtility.TraceWarning( "No spans" );
                    return;
                }

                var textViewLines = this.view.TextViewLines;

                if ( textViewLines == null )
                {
                    TraceUtility.TraceWarning( $"{nameof(textViewLines)} is null" );
                    return;
                }

                foreach ( var span in spans )
                {
                    if ( cancellationToken.IsCancellationRequested )
                    {
                        TraceUtility.TraceInformation( $"{nameof(this.AddAdornmentsAsync)} cancelled" );
                        return;
                    }

                    var trackingSpan = span.Key;
                    var snapshotSpan = new SnapshotSpan( textSnapshot, trackingSpan.GetSpan(textSnapshot) );

                    // If the buffer has moved past the snapshot the view lines were formatted
                    // from, the marker geometry would not match the text, so this span is skipped.
                    if ( snapshotSpan.Snapshot.Version != textViewLines.FormattedSpan.Snapshot.Version )
                    {
                        // the span is obsolete.

                        TraceUtility.TraceInformation( "   skipped because the snapshot is obsolete." );
                        continue;
                    }

                    TraceUtility.TraceInformation( "Adding adornment to '{0}'.", snapshotSpan.GetText() );

                    if ( this.IsInCollapsedRegion( snapshotSpan ) )
                    {
                        TraceUtility.TraceInformation( "   skipped because it is in a collapsed region." );
                        continue;
                    }

                    Geometry geometry;

                    try
                    {

                        // A null result and an ArgumentException are both handled by skipping only
                        // this span; the remaining spans are still drawn.
                        geometry = textViewLines.GetMarkerGeometry( snapshotSpan );

                        if ( geometry == null )
                        {
                            TraceUtility.TraceInformation( "   skipped because cannot get the geometry: GetMarkerGeometry returned null." );
                            continue;
                        }
                    }
                    catch ( ArgumentException e )
                    {
                        TraceUtility.TraceInformation( "   skipped because cannot get the geometry: " + e.Message );
                        continue;
                    }

                    var line = new Line
                               {
                                   X1 = Math.Round( geometry.Bounds.Left ),
                                   Y1 = Math.Round( geometry.Bounds.Bottom - 2d ),
                                   X2 = Math.Round( geometry.Bounds.Right ),
                                   Y2 = Math.Round( geometry.Bounds.Bottom - 2d ),
                                   Stroke = Brushes.LightSteelBlue,
                        UseLayoutRounding = true,
                                   StrokeThickness = 1.0d
                               };

                    // A span without aspect data is treated the same as one whose aspects include
                    // no transformation.
                    if ( span.Value.Aspects == null || !span.Value.Aspects.Any( e => e.IsTransformation ) )
                    {
                        // Dash values are multiples of StrokeThickness, so with thickness 1.0 this
                        // draws alternating one-unit dashes and gaps.
                        line.StrokeDashArray = new DoubleCollection(new[] { 1.0d, 1.0d, 1.0d });
                    }

                    TraceUtility.TraceInformation( "Adding adornment" );
                    // TextRelative positioning anchors the line to snapshotSpan, so it moves with
                    // the text when the view scrolls.
                    this.layer.AddAdornment( AdornmentPositioningBehavior.TextRelative, snapshotSpan, null, line, null );
                }
            }
            catch ( ObjectDisposedException )
            {
                // The ITextDocument can be disposed asynchronously.
                return;
            }
            catch ( NullReferenceException )
            {
                // There are known racing condition when the parser is still running while the document is disposed.
            }
        }
    }
}

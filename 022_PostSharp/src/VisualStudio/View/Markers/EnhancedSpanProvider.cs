/*
 * Keeps, for one text view, a cached map from tracking spans in the editor buffer to the enhanced
 * code elements reported by the code parsing service, and raises Changed when that map goes stale.
 * Initialization subscribes to the parsing service, the view's layout and the buffer's edits.
 * Layout and buffer events only restart quiet-period timers, and Invalidate runs when a timer
 * ticks. Invalidate drops the cache, and the next GetEnhancedSpansAsync call rebuilds it lazily
 * from the snapshot it is given. The provider registers itself in the view's property bag for
 * GetProvider, and Dispose removes that entry and unhooks the handlers.
 */
#pragma warning disable

// ReSharper disable all

using System;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.View.Markers;

namespace PostSharp.VisualStudio.View.Markers
{
    [SafeAsyncInitializedObject]
    [Immutable]
    internal sealed partial class EnhancedSpanProvider : AsyncInitializedObject
    {
        /// <summary>
        /// Restarted on each layout pass that has new or reformatted lines; its Tick invalidates
        /// the cache.
        /// </summary>
        private readonly QuietPeriodTimer layoutChangedTimer;
        /// <summary>
        /// Restarted on each buffer edit; its Tick invalidates the cache.
        /// </summary>
        private readonly QuietPeriodTimer bufferChangedTimer;
        private ICodeParsingService CodeParsingService { get; set; }

        /// <summary>
        /// Null means not yet built, invalidated, or a failed build, so the next request rebuilds
        /// it.
        /// </summary>
        [Reference]
        private ImmutableDictionary<ITrackingSpan, EnhancedCodeElement> cachedSpans;

        private readonly IWpfTextView view;

        public event EventHandler Changed;

        protected override async Task InitializeAsync(CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("Instantiating EnhancedSpanProvider.");
            // Parsing-service changes invalidate at once, without going through a timer.
            this.CodeParsingService.Changed += this.OnCodeChanged;
            this.layoutChangedTimer.Tick += this.OnLayoutChangedDelayed;
            this.bufferChangedTimer.Tick += this.OnBufferChangedDelayed;
            this.view.LayoutChanged += this.OnLayoutChanged;
            this.view.TextBuffer.Changed += this.OnBufferChanged;

            // Stored under the type as key, the same key GetProvider reads and Dispose removes.
            this.view.Properties[typeof(EnhancedSpanProvider)] = this;
            // Nothing here is asynchronous; this only satisfies the async override.
            await Task.CompletedTask;
        }

        private void OnCodeChanged(object sender, EventArgs e)
        {
            this.Invalidate();
        }

        private void OnBufferChangedDelayed(object sender, EventArgs e)
        {
            TraceUtility.TraceInformation("EnhancedSpanProvider.OnBufferChangedDelayed");
            this.Invalidate();
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            this.bufferChangedTimer.Restart();
        }

        private void OnLayoutChangedDelayed(object sender, EventArgs e)
        {
            TraceUtility.TraceInformation("EnhancedSpanProvider.OnLayoutChangedDelayed");
            this.Invalidate();
        }

        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            TraceUtility.TraceInformation("EnhancedSpanProvider.OnLayoutChanged: (e.NewSnapshot == e.OldSnapshot) = {0}, e.NewOrReformattedLines.Count = {1}", e.NewSnapshot==e.OldSnapshot, e.NewOrReformattedLines.Count);

            // Layout passes with no new or reformatted lines leave the timer alone.
            if (e.NewOrReformattedLines.Count > 0)
            {
                this.layoutChangedTimer.Restart();
            }
        }

        public void Invalidate()
        {
            TraceUtility.TraceInformation("Invalidating enhanced spans.");

            // Clearing before raising Changed means listeners that query again get a rebuilt map.
            this.cachedSpans = null;
            this.Changed?.Invoke(this, EventArgs.Empty);
        }

        public static EnhancedSpanProvider GetProvider(ITextView view)
        {
            // If no provider was registered for the view, spanProvider stays null and null is
            // returned.
            view.Properties.TryGetProperty(typeof(EnhancedSpanProvider), out EnhancedSpanProvider spanProvider);
            return spanProvider;
        }

        public async Task<ImmutableDictionary<ITrackingSpan, EnhancedCodeElement>> GetEnhancedSpansAsync(ITextSnapshot textSnapshot, CancellationToken cancellationToken)
        {
            await this.WhenInitializedAsync(cancellationToken);

            // The map is built against whichever snapshot comes with the first call after
            // invalidation, and later calls reuse it. A null build result leaves the cache null,
            // so the next call tries again.
            if (this.cachedSpans == null)
            {
                this.cachedSpans = await this.GetEnhancedSpansImplAsync(textSnapshot, cancellationToken);
            }

            return this.cachedSpans;
        }

        private async Task<ImmutableDictionary<ITrackingSpan, EnhancedCodeElement>> GetEnhancedSpansImplAsync(ITextSnapshot textSnapshot, CancellationToken cancellationToken)
        {
            var enhancedCodeElements = await this.CodeParsingService.GetEnhancedCodeElementsAsync(this.document, cancellationToken);
            // No elements from the service yields null, which callers treat as no spans.
            if (enhancedCodeElements == null)
            {
                return null;
            }

            var builder = ImmutableDictionary.CreateBuilder<ITrackingSpan, EnhancedCodeElement>();
            TraceUtility.TraceInformation("{0} - Scanning file for enhanced code elements.", DateTime.Now);

            foreach (var enhancedCodeElement in enhancedCodeElements)
            {
                if (enhancedCodeElement.TextBufferRange != null)
                {
                    TraceUtility.TraceInformation("Trying to adding span for {0}", enhancedCodeElement.Declaration);

                    var lineNumber = enhancedCodeElement.TextBufferRange.Line - 1;
                    ITextSnapshotLine line;
                    // An out-of-range line aborts the whole build with null, so a partial map is
                    // never cached.
                    try
                    {
                        line = textSnapshot.GetLineFromLineNumber(lineNumber);
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        TraceUtility.TraceInformation("textSnapshot.GetLineFromLineNumber throws ArgumentOutOfRangeException");
                        return null;
                    }

                    // A null line is skipped, unlike an exception, which aborts the build.
                    if (line == null)
                    {
                        TraceUtility.TraceWarning("Cannot get line {0}.", lineNumber);
                        continue;
                    }

                    // Columns are 1-based. With a line start of 100, StartColumn 5 and EndColumn
                    // 12, the span is 104 to 111.
                    var lineStartPosition = (int) line.Start;
                    var span = Span.FromBounds(
                        lineStartPosition + enhancedCodeElement.TextBufferRange.StartColumn - 1,
                        lineStartPosition + enhancedCodeElement.TextBufferRange.EndColumn - 1);
                    
                    ITrackingSpan trackingSpan;
                    try
                    {
                        // EdgeInclusive makes the span grow when text is inserted at its edges.
                        // UndoRedo fidelity lets it map back to its original positions after undo.
                        trackingSpan = textSnapshot.CreateTrackingSpan(span, SpanTrackingMode.EdgeInclusive, TrackingFidelityMode.UndoRedo);
                    }
                    catch (ArgumentOutOfRangeException ex)
                    {
                        TraceUtility.TraceInformation("textSnapshot.CreateTrackingSpan throws ArgumentOutOfRangeException");
                        return null;
                    }

                    builder.Add(trackingSpan, enhancedCodeElement);
                }
            }

            TraceUtility.TraceInformation("{0} enhanced code element(s) found.", builder.Count);

            return builder.ToImmutable();
        }

        public async Task<(EnhancedCodeElement codeElement, ITrackingSpan span)> GetEnhancedCodeElementAtPositionAsync(int position, CancellationToken cancellationToken)
        {
            await this.WhenInitializedAsync(cancellationToken);

            // Positions are taken against the view's current snapshot, so spans are mapped to it
            // below.
            var textSnapshot = this.view.TextSnapshot;

            var enhancedSpans = await this.GetEnhancedSpansAsync(textSnapshot, cancellationToken);

            if (enhancedSpans == null)
            {
                return (null, null);
            }

            foreach (var entry in enhancedSpans)
            {
                // Span.Contains excludes the end, so for span 104 to 111 positions 104 through 110
                // match. The first matching entry in dictionary order wins.
                if (entry.Key.GetSpan(textSnapshot).Contains(position))
                {
                    return (entry.Value, entry.Key);
                }
            }

            return (null, null);
        }

        protected override void Dispose(bool disposing)
        {
            // The timers and the parsing-service subscription are released even when there is no
            // view.
            if (this.view != null)
            {
                this.view.LayoutChanged -= this.OnLayoutChanged;
                this.view.TextBuffer.Changed -= this.OnBufferChanged;
                this.view.Properties.RemoveProperty(typeof(EnhancedSpanProvider));
            }

            this.bufferChangedTimer.Dispose();
            this.layoutChangedTimer.Dispose();
            this.CodeParsingService.Changed -= this.OnCodeChanged;
        }
    }
}

/*
 * Tracks the code element at the caret in an editor view and tells the light-bulb UI whether quick
 * actions exist for it. Caret moves, layout changes and buffer edits either drop the cached
 * element or restart a half-second quiet-period timer. When the timer ticks, the Roslyn document,
 * semantic model and syntax root are resolved, a context is built, and the symbol is stored with a
 * tracking span over its identifier. HasSuggestedActionsAsync recomputes the element when the
 * requested range leaves that span, and caches the quick-action answer until OnTagsChanged or a
 * recomputation clears it. GetSuggestedActions returns no sets, so this source only reports
 * whether actions are present.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.LanguageServices;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Package.Services;
using PostSharp.VisualStudio.Package.Services.Language;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Settings;

namespace PostSharp.VisualStudio.Package.View.SuggestedActions
{
    [Actor]
    internal class SuggestedActionSource : ISuggestedActionsSource, IDisposable, ITelemetryIdProvider<Guid>
    {
        /// <summary>
        /// Guards Dispose so the unsubscriptions run at most once.
        /// </summary>
        private bool disposed;
        [Reference] private ITextView view;
        [Reference] private SyntaxNode currentSyntaxNode;
        [Reference] private ISymbol currentSymbol;
        /// <summary>
        /// lastSymbol and lastSymbolValid hold the result of the previous update, so the finally
        /// block in UpdateCurrentSymbol can tell whether anything changed.
        /// </summary>
        [Reference] private ISymbol lastSymbol;
        private bool currentSymbolValid;
        private bool lastSymbolValid;
        /// <summary>
        /// Zero-based line and character span of the identifier from Roslyn, later turned into
        /// absolute buffer offsets.
        /// </summary>
        private LinePositionSpan? currentSymbolNameTextSpan;
        [Reference] private IVsHierarchy currentHierarchy;
        /// <summary>
        /// Identifier span kept in step with edits; the caret handler and HasCachedSuggestedActions
        /// compare positions against it.
        /// </summary>
        [Reference] private ITrackingSpan currentTrackingSpan;
        [Reference] private Document currentDocument;

        /// <summary>
        /// Restarted by the caret, layout and buffer handlers; its Tick event drives
        /// UpdateCurrentSymbol.
        /// </summary>
        [Reference] private readonly QuietPeriodTimer quietPeriodTimer;

        /// <summary>
        /// The [Import] fields are filled by SatisfyImportsOnce at the end of the constructor.
        /// </summary>
        [Import]
        [Reference]
        private RoslynContextFactory contextFactory;

        [Import]
        [Reference]
        private RoslynQuickActionFilterEvaluator quickActionContextEvaluator;

        /// <summary>
        /// Lazy defers creating the provider and options service until they are first read.
        /// </summary>
        [Import]
        [Reference]
        private Lazy<QuickActionProvider> quickActionProvider;

        [Import]
        [Reference]
        private Lazy<IOptionsService> optionsService;

        [Import]
        [Reference]
        private VisualStudioWorkspace workspace;

        public event EventHandler<EventArgs> SuggestedActionsChanged;

        public SuggestedActionSource( ITextBuffer buffer, ITextView view, ICompositionService compositionService )
        {
            this.quietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 0.5 ) );

            this.buffer = buffer;
            this.view = view;

            this.view.LayoutChanged += this.OnLayoutChanged;
            this.view.Caret.PositionChanged += this.OnCaretPositionChanged;
            this.buffer.ChangedLowPriority += this.OnBufferChanged;
            this.quietPeriodTimer.Tick += this.OnTick;

            // Fills the [Import] fields through MEF composition.
            AttributedModelServices.SatisfyImportsOnce( compositionService, this );
        }

        [Reference]
        [Required]
        private ITextBuffer buffer { get; set; }

        [CommutativeHandler]
        private void OnBufferChanged( object sender, TextContentChangedEventArgs e )
        {
            // An edit makes the cached element stale, so it is dropped at once and listeners are
            // told; with no valid element the timer is restarted to try again later.
            if ( this.currentSymbolValid )
            {
                this.ResetCurrentSymbol();
                this.OnTagsChanged();
            }
            else
            {
                this.quietPeriodTimer.Restart();
            }
        }

        [CommutativeHandler]
        private void OnTick( object sender, EventArgs e )
        {
            TraceUtility.TraceInformation( "Smart tag: OnTick" );
            // Quiet period has elapsed, so the element under the caret is computed from scratch.
            this.UpdateCurrentSymbol();
        }

        private void OnLayoutChanged( object sender, TextViewLayoutChangedEventArgs e )
        {
            this.quietPeriodTimer.Restart();
        }

        [CommutativeHandler]
        private void OnCaretPositionChanged( object sender, CaretPositionChangedEventArgs e )
        {
            // The cached span is trusted only when the buffer version equals the view's snapshot
            // version; e.g. buffer at version 7 and view at 6 means positions may not match, so
            // recomputation is deferred to the timer.
            if ( this.currentTrackingSpan != null
                 && this.currentTrackingSpan.TextBuffer.CurrentSnapshot.Version.VersionNumber == this.view.TextSnapshot.Version.VersionNumber )
            {
                // Let's conclude whether the caret is inside the cached span.
                SnapshotSpan currentSpan = this.currentTrackingSpan.GetSpan( this.buffer.CurrentSnapshot );
                // While the caret stays inside the identifier, the element is unchanged and
                // nothing is recomputed.
                if ( !currentSpan.Contains( this.view.Caret.Position.BufferPosition ) )
                    this.UpdateCurrentSymbol();
            }
            else
            {
                // We don't know what the actual caret position is, let's run the quiet period timer so that
                // things are recomputed later.
                TraceUtility.TraceInformation( "Smart tag: restart quiet period." );
                this.quietPeriodTimer.Restart();
            }
        }

        private void UpdateCurrentSymbol( bool raiseTagsChanged = true )
        {
            TraceUtility.TraceInformation( "SuggestedActionSource.UpdateCurrentCodeElement" );

            // Reset comes first so that any early return below leaves the element marked invalid.
            this.ResetCurrentSymbol();

            if ( !this.optionsService.Value.EditorOptions.ShowSmartTags )
            {
                TraceUtility.TraceInformation( "  feature disabled" );
                return;
            }

            // Null when the document info is not resolved yet; GetDocumentInfo then subscribes so
            // the update is retried on resolution.
            DocumentInfo documentInfo = this.GetDocumentInfo( this.buffer );

            if ( documentInfo == null )
            {
                TraceUtility.TraceInformation( "  no DocumentInfo" );
                return;
            }

            this.currentHierarchy = documentInfo.VsHierarchy;

            if ( this.workspace.CurrentSolution == null )
            {
                TraceUtility.TraceInformation( "  no CurrentSolution" );
                return;
            }

            // Looks the document up by file path and takes the first match, since one file can map
            // to several document IDs.
            DocumentId documentId = this.workspace.CurrentSolution.GetDocumentIdsWithFilePath( documentInfo.FileName ).FirstOrDefault();

            if ( documentId == null )
            {
                TraceUtility.TraceInformation( "  no documentId" );
                return;
            }

            Document document = this.workspace.CurrentSolution.GetDocument( documentId );

            if ( document == null )
            {
                TraceUtility.TraceInformation( "  no documentId" );
                return;
            }

            this.currentDocument = document;

            // TryGetSemanticModel and TryGetSyntaxRoot only return results already computed and do
            // not wait, so a false result just ends this attempt.
            if ( !document.TryGetSemanticModel( out SemanticModel semanticModel ) )
            {
                TraceUtility.TraceInformation( "  no semantic model." );
                return;
            }


            if ( !document.TryGetSyntaxRoot( out SyntaxNode syntaxRoot ) )
            {
                TraceUtility.TraceInformation( "  no syntax" );
                return;
            }

            this.UpdateCurrentSymbol( semanticModel, syntaxRoot, raiseTagsChanged );
        }

        private void UpdateCurrentSymbol( SemanticModel semanticModel, SyntaxNode syntaxRoot, bool raiseTagsChanged = true )
        {
            try
            {
                // Context comes from the view and the models just resolved; a null context means
                // no element applies here.
                RoslynContext context = this.contextFactory.Create( this.currentHierarchy, this.currentDocument, this.view, this.buffer, semanticModel,
                    syntaxRoot );

                if ( context == null )
                {
                    TraceUtility.TraceInformation( "  quick action context not available" );
                    return;
                }

                Location identifierLocation = context.SyntaxNode.GetIdentifierLocation();
                if ( identifierLocation == null )
                {
                    TraceUtility.TraceInformation( "  no identifierLocation" );
                    return;
                }

                this.currentSymbolNameTextSpan = identifierLocation.GetLineSpan().Span;

                // Tracking.
                ITextSnapshot textSnapshot = this.buffer.CurrentSnapshot;
                if ( textSnapshot == null )
                {
                    TraceUtility.TraceInformation( "  no snapshot" );
                    return;
                }

                int line1 = this.currentSymbolNameTextSpan.Value.Start.Line;
                int lineStart = textSnapshot.GetLineFromLineNumber( line1 ).Start.Position;

                Span symbolSpan = Span.FromBounds( lineStart + this.currentSymbolNameTextSpan.Value.Start.Character, lineStart
                                                   + this.currentSymbolNameTextSpan.Value.End.Character );

                try
                {
                    // EdgeInclusive lets typing at either edge of the identifier grow the span;
                    // the catch handles a span that no longer fits the current snapshot.
                    this.currentTrackingSpan = textSnapshot.CreateTrackingSpan( symbolSpan, SpanTrackingMode.EdgeInclusive,
                        TrackingFidelityMode.UndoRedo );
                }
                catch ( ArgumentOutOfRangeException )
                {
                    TraceUtility.TraceInformation( "  cannot create tracking span" );
                    return;
                }

                TraceUtility.TraceInformation( "  success: we have a valid code element" );

                // These are set only after every step above has succeeded, so currentSymbolValid
                // true implies a tracking span exists.
                this.currentSymbol = context.Symbol;
                this.currentSyntaxNode = context.SyntaxNode;
                this.currentSymbolValid = true;
            }
            finally
            {
                // The finally block runs on success and on each early return; a change is raised
                // only when validity or symbol identity differs from the last run.
                if ( this.currentSymbolValid != this.lastSymbolValid || this.currentSymbol != this.lastSymbol )
                    if ( raiseTagsChanged )
                        this.OnTagsChanged();

                this.lastSymbol = this.currentSymbol;
                this.lastSymbolValid = this.currentSymbolValid;
            }
        }

        private DocumentInfo GetDocumentInfo( ITextBuffer buffer )
        {
            DocumentInfoReference reference = DocumentInfoReference.Get( buffer );
            DocumentInfo documentInfo = reference.DocumentInfo;

            // Subscribes only while unresolved; OnDocumentInfoResolved removes itself so it fires
            // once per subscription.
            if ( documentInfo == null )
                reference.Resolved += this.OnDocumentInfoResolved;

            return documentInfo;
        }

        [CommutativeHandler]
        private void OnDocumentInfoResolved( object sender, EventArgs e )
        {
            ((DocumentInfoReference) sender).Resolved -= this.OnDocumentInfoResolved;
            this.UpdateCurrentSymbol();
        }

#pragma warning disable 067

        /// <summary>
        /// Always empty; this source only answers whether actions exist.
        /// </summary>
        public IEnumerable<SuggestedActionSet> GetSuggestedActions( ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range,
            CancellationToken cancellationToken )
        {
            return Enumerable.Empty<SuggestedActionSet>();
        }

        public async Task<bool> HasSuggestedActionsAsync( ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range,
            CancellationToken cancellationToken )
        {
            return await this.HasCachedSuggestedActions( range, cancellationToken );
        }

        private void InvalidateCache()
        {
            this.hasSuggestedAction = null;
        }

        private bool? hasSuggestedAction;

        /// <summary>
        /// When the requested range no longer touches the tracked identifier, the element is
        /// recomputed without raising the change event, since the caller is already asking, and the
        /// cached answer is dropped.
        /// </summary>
        private async Task<bool> HasCachedSuggestedActions( SnapshotSpan range, CancellationToken cancellationToken )
        {
            if ( this.currentTrackingSpan != null )
            {
                Span span = this.currentTrackingSpan.GetSpan( range.Snapshot );

                if ( !span.IntersectsWith( range ) )
                {
                    this.UpdateCurrentSymbol( false );
                    this.InvalidateCache();
                }
            }

            // Null means not yet evaluated for the current element; once computed, the answer is
            // reused until InvalidateCache.
            if ( this.hasSuggestedAction == null )
            {
                this.hasSuggestedAction = await this.HasQuickAction( cancellationToken );
            }

            return this.hasSuggestedAction.GetValueOrDefault();
        }

        private async Task<bool> HasQuickAction( CancellationToken cancellationToken )
        {
            TraceUtility.TraceInformation( "QuickActionSource.HasQuickAction" );

            // No valid element means no quick actions, and false is then cached by the caller.
            if ( !this.currentSymbolValid )
            {
                TraceUtility.TraceInformation( "  current code element is invalid" );
                return false;
            }

            // The evaluation cache lives only for this one check and is disposed when it ends.
            using ( QuickActionEvaluationCache cache = new QuickActionEvaluationCache( nameof(SuggestedActionSource) + "." +nameof(this.HasQuickAction) )
            )
            {
                QuickActionContext context = await this.quickActionContextEvaluator.CreateContext( this.currentHierarchy, this.currentSymbol,
                    this.currentSyntaxNode, this.currentDocument, cancellationToken, cache );

                if ( context == null )
                {
                    TraceUtility.TraceInformation( "  cannot create context" );
                    return false;
                }

                // Lazy provider is created here on the first real evaluation.
                return this.quickActionProvider.Value.HasQuickAction( context, cancellationToken );
            }
        }

        public bool TryGetTelemetryId( out Guid telemetryId )
        {
            // No telemetry id is supplied; callers get false with an empty Guid.
            telemetryId = Guid.Empty;
            return false;
        }

#pragma warning restore 067

        private void OnTagsChanged()
        {
            // The cache is cleared before the event fires, so listeners that query again get a
            // fresh evaluation.
            this.InvalidateCache();
            this.SuggestedActionsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Also clears the hierarchy and document, so UpdateCurrentSymbol must set them again
        /// before building a context.
        /// </summary>
        private void ResetCurrentSymbol()
        {
            this.currentSyntaxNode = null;
            this.currentSymbol = null;
            this.currentSymbolNameTextSpan = null;
            this.currentSymbolValid = false;
            this.currentTrackingSpan = null;
            this.currentHierarchy = null;
            this.currentDocument = null;
        }

        [CommutativeHandler]
        public void Dispose()
        {
            this.Dispose( true );
        }

        /// <summary>
        /// With disposing false only the flag is set; the handlers, timer and view are released
        /// only on the explicit Dispose path.
        /// </summary>
        private void Dispose( bool disposing )
        {
            if ( !this.disposed )
            {
                if ( disposing )
                {
                    this.view.LayoutChanged -= this.OnLayoutChanged;
                    this.view.Caret.PositionChanged -= this.OnCaretPositionChanged;
                    this.buffer.ChangedLowPriority -= this.OnBufferChanged;
                    this.quietPeriodTimer.Dispose();
                    this.view = null;
                }

                this.disposed = true;
            }
        }
    }
}

/*
 * Tracks the code symbol whose name lies under the editor caret and answers, with a cached flag,
 * whether any quick action applies to it. Layout changes, caret moves and buffer edits restart a
 * half-second quiet timer. Its tick resolves the Roslyn document, takes the already computed
 * semantic model and syntax root, and records the symbol, its syntax node and a tracking span over
 * its identifier. HasSuggestedActionsAsync checks the requested range against that span,
 * re-resolves the symbol when they do not intersect, and evaluates quick actions only when no
 * cached answer exists. Whenever the symbol or its validity changes, the cache is cleared and
 * SuggestedActionsChanged is raised so the editor asks again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;
using Microsoft.VisualStudio.LanguageServices;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using IEditorOptions = PostSharp.VisualStudio.Services.Configuration.IEditorOptions;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.SuggestedActions
{
    /// <summary>
    /// The [Actor] aspect from PostSharp.Patterns.Threading governs access to this state, and the
    /// handlers marked [EntryPoint] are how editor and document events enter it.
    /// </summary>
    [Actor]
    internal class SuggestedActionSourceActor
    {
        [Reference] private readonly ImportedServices services;
        [Reference, Required] private ITextBuffer buffer;
        [Reference] private Document currentDocument;
        [Reference] private ISymbol currentSymbol;
        /// <summary>
        /// Line and character span of the identifier as Roslyn reports it; UpdateCurrentSymbol
        /// turns it into buffer positions to build currentTrackingSpan.
        /// </summary>
        private LinePositionSpan? currentSymbolNameTextSpan;
        /// <summary>
        /// Set to true only after a symbol was found and its tracking span built;
        /// ResetCurrentSymbol clears it.
        /// </summary>
        private bool currentSymbolValid;
        [Reference] private SyntaxNode currentSyntaxNode;
        [Reference] private ITrackingSpan currentTrackingSpan;
        private bool disposed;
        /// <summary>
        /// Cached result of HasQuickActionAsync; null means it has not been evaluated yet or was
        /// dropped by InvalidateCache.
        /// </summary>
        private bool? hasSuggestedAction;
        /// <summary>
        /// Symbol and validity from the previous update of the inner UpdateCurrentSymbol overload,
        /// compared with the current ones to decide whether SuggestedActionsChanged must be raised.
        /// </summary>
        [Reference] private ISymbol lastSymbol;
        private bool lastSymbolValid;

        [Reference] private readonly QuietPeriodTimer quietPeriodTimer;

        [Reference] private ITextView view;

        public SuggestedActionSourceActor(ITextBuffer buffer, ITextView view)
        {
            this.services = new ImportedServices();
            // Bursts of caret, layout and edit events keep restarting this half-second timer, so
            // symbol resolution waits until the user pauses.
            this.quietPeriodTimer = new QuietPeriodTimer(TimeSpan.FromSeconds(0.5));

            this.buffer = buffer;
            this.view = view;

            // These three editor subscriptions are removed again in Dispose.
            this.view.LayoutChanged += this.OnLayoutChanged;
            this.view.Caret.PositionChanged += this.OnCaretPositionChanged;
            this.buffer.ChangedLowPriority += this.OnBufferChanged;
            this.quietPeriodTimer.Tick += this.OnTick;
        }

        /// <summary>
        /// Raised by OnTagsChanged, always after the cached answer has been cleared.
        /// </summary>
        public event EventHandler<EventArgs> SuggestedActionsChanged;

        public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories,
                                                                   SnapshotSpan range, CancellationToken cancellationToken)
        {
            // No actions are built here; only their presence is reported, through
            // HasSuggestedActionsAsync.
            return Enumerable.Empty<SuggestedActionSet>();
        }

        /// <summary>
        ///     Gets a value indicating whether smart tags may be produced as
        ///     members of 'requestedActionCategories' for code elements that
        ///     intersects with 'range'.
        /// </summary>
        /// <returns>
        ///     'True' if smart tags are applicable, 'false' otherwise.
        /// </returns>
        public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {

            // The category set is ignored; the answer depends only on the current symbol and the
            // requested range.
            return await this.HasCachedSuggestedActionsAsync(range, cancellationToken);


        }

        public void Dispose()
        {

            this.Dispose(true);
  
        }

        [EntryPoint]
        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            // An edit makes a resolved symbol's positions stale, so it is dropped and the editor
            // is told at once. When nothing was valid, resolution waits for the quiet period
            // instead.
            if (this.currentSymbolValid)
            {
                this.ResetCurrentSymbol();
                this.OnTagsChanged();
            }
            else
            {
                this.quietPeriodTimer.Restart();
            }
        }


        [EntryPoint]
        private void OnTick(object sender, EventArgs e)
        {
            TraceUtility.TraceInformation("Smart tag: OnTick");
            this.UpdateCurrentSymbol();
        }

        [EntryPoint]
        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            // With no span yet, or when the span's buffer is at a different version than the
            // view's snapshot, the span can't be used for a hit test, so resolution is left to the
            // quiet timer.
            if (this.currentTrackingSpan == null || this.currentTrackingSpan.TextBuffer.CurrentSnapshot.Version.VersionNumber != this.view.TextSnapshot.Version.VersionNumber)
            {
                TraceUtility.TraceInformation("Smart tag: restart quiet period.");
                this.quietPeriodTimer.Restart();
            }
            else if (this.buffer.CurrentSnapshot != this.view.Caret.Position.BufferPosition.Snapshot || 
                !this.currentTrackingSpan.GetSpan(this.buffer.CurrentSnapshot).Contains(this.view.Caret.Position.BufferPosition))
            {
                // The span is current but the caret is in another snapshot or outside the
                // identifier, so the symbol is re-resolved immediately.
                this.UpdateCurrentSymbol();
            }
        }

        [EntryPoint]
        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            this.quietPeriodTimer.Restart();
        }

        private void UpdateCurrentSymbol(bool raiseTagsChanged = true)
        {
            TraceUtility.TraceInformation("SuggestedActionSource.UpdateCurrentCodeElement");


            // Resetting the current code element in all cases.
            this.ResetCurrentSymbol();

            // Returns in this overload come before the inner overload's change check, so they
            // leave lastSymbol and lastSymbolValid untouched and raise no event, even though the
            // state was just reset.
            if (!this.services.IsInitialized)
            {
                TraceUtility.TraceInformation("  editor options not available");
                return;
            }


            if (!this.services.EditorOptions.ShowSmartTags)
            {
                TraceUtility.TraceInformation("  feature disabled");
                return;
            }

            // When the document info is not yet available, GetDocumentInfo subscribes to its
            // Resolved event, whose handler calls this method again.
            var documentInfo = this.GetDocumentInfo(this.buffer);
            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("  no DocumentInfo");
                return;
            }
            if (this.services.Workspace.CurrentSolution == null)
            {
                TraceUtility.TraceInformation("  no CurrentSolution");
                return;
            }


            // Roslyn documents are matched by file path; if several share the path, the first one
            // is used.
            var documentId = this.services.Workspace.CurrentSolution.GetDocumentIdsWithFilePath(documentInfo.FileName).FirstOrDefault();
            if (documentId == null)
            {
                TraceUtility.TraceInformation("  no documentId");
                return;
            }

            var document = this.services.Workspace.CurrentSolution.GetDocument(documentId);
            if (document == null)
            {
                TraceUtility.TraceInformation("  no documentId");
                return;
            }
            this.currentDocument = document;

            // The TryGet calls return only results Roslyn has already computed, so this path does
            // not wait for parsing or compilation; when either is missing, nothing is resolved.
            if (!document.TryGetSemanticModel(out var semanticModel))
            {
                TraceUtility.TraceInformation("  no semantic model.");
                return;
            }

            if (!document.TryGetSyntaxRoot(out var syntaxRoot))
            {
                TraceUtility.TraceInformation("  no syntax");
                return;
            }
            
            this.UpdateCurrentSymbol(semanticModel, syntaxRoot, raiseTagsChanged);
        }


        private void UpdateCurrentSymbol(SemanticModel semanticModel, SyntaxNode syntaxRoot, bool raiseTagsChanged = true)
        {
            try
            {
                var context = this.services.ContextFactory.Create(this.currentDocument, this.view, this.buffer, semanticModel, syntaxRoot, null, null);
                if (context == null)
                {
                    TraceUtility.TraceInformation("  quick action context not available");
                    return;
                }

                // Only nodes with an identifier location can get a tracking span; others leave the
                // symbol invalid.
                var identifierLocation = context.SyntaxNode.GetIdentifierLocation();
                if (identifierLocation == null)
                {
                    TraceUtility.TraceInformation("  no identifierLocation");
                    return;
                }
                this.currentSymbolNameTextSpan = identifierLocation.GetLineSpan().Span;
                var snapshot = this.buffer.CurrentSnapshot;
                if (snapshot == null)
                {
                    TraceUtility.TraceInformation("  no snapshot");
                    return;
                }

                var lineNumber = this.currentSymbolNameTextSpan.Value.Start.Line;

                var lineStartPosition = snapshot.GetLineFromLineNumber(lineNumber).Start;

                var totalLineStartPosition = lineStartPosition.Position;

                var trackingStartPosition = totalLineStartPosition + this.currentSymbolNameTextSpan.Value.Start.Character;
                var trackingEndPosition = totalLineStartPosition + this.currentSymbolNameTextSpan.Value.End.Character;
                var span = Span.FromBounds(trackingStartPosition, trackingEndPosition);

                try
                {
                    // EdgeInclusive lets typing at either end of the name extend the span. The
                    // exception is thrown when the computed bounds do not fit the current
                    // snapshot, and the symbol then stays invalid.
                    this.currentTrackingSpan = snapshot.CreateTrackingSpan(span, SpanTrackingMode.EdgeInclusive, TrackingFidelityMode.UndoRedo);
                }
                catch (ArgumentOutOfRangeException)
                {
                    TraceUtility.TraceInformation("  cannot create tracking span");
                    return;
                }

                TraceUtility.TraceInformation("  success: we have a valid code element");
                // Symbol and node are stored only here, after every check has passed, so
                // currentSymbolValid true always comes with a tracking span.
                this.currentSymbol = context.Symbol;
                this.currentSyntaxNode = context.SyntaxNode;
                this.currentSymbolValid = true;
            }
            finally
            {
                // Raise SuggestedActionsChanged if this.currentSymbol or this.currentSymbolValid has changed.
                if (this.currentSymbolValid != this.lastSymbolValid || this.currentSymbol != this.lastSymbol)
                {
                    // HasCachedSuggestedActionsAsync passes false because the editor is already
                    // querying and that caller clears the cache itself.
                    if (raiseTagsChanged)
                    {
                        this.OnTagsChanged();
                    }
                }

                // Runs on every exit of this overload, early returns included, so the next
                // comparison starts from this outcome.
                this.lastSymbol = this.currentSymbol;
                this.lastSymbolValid = this.currentSymbolValid;
            }
        }
        
        /// <summary>
        /// Returns null while the buffer's document info is unresolved; the subscription made then
        /// is removed by OnDocumentInfoResolved.
        /// </summary>
        private PsDocumentInfo GetDocumentInfo(ITextBuffer buffer)
        {
            var reference = DocumentInfoReference.Get(buffer);
            var documentInfo = reference.DocumentInfo;
            if (documentInfo == null)
            {
                reference.Resolved += this.OnDocumentInfoResolved;
            }
            return documentInfo;
        }

        /// <summary>
        /// Evaluates the stored symbol, syntax node and document. The evaluation cache lives only
        /// for this one query and is disposed when it ends.
        /// </summary>
        private async Task<bool> HasQuickActionAsync(CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("QuickActionSource.HasQuickAction");
            // If we don't even have a code element in context, return false.
            if (!this.currentSymbolValid)
            {
                TraceUtility.TraceInformation("  current code element is invalid");
                return false;
            }

            using (var cache = new QuickActionEvaluationCache("SuggestedActionSource.HasQuickAction"))
            {
                var context = await this.services.QuickActionContextEvaluator.CreateContextAsync(this.currentSymbol, this.currentSyntaxNode,
                                                                                                 this.currentDocument,
                                                                                                 cancellationToken
                                                                                                 , cache
                                                                                                 );
                if (context == null)
                {
                    TraceUtility.TraceInformation("  cannot create context");
                    return false;
                }
                return await this.services.QuickActionProvider.HasEligibleQuickActionAsync(context, cancellationToken);
            }
            
        }
        
        /// <summary>
        /// The cache is cleared before raising the event so that the editor's follow-up
        /// HasSuggestedActionsAsync call recomputes the answer.
        /// </summary>
        private void OnTagsChanged()
        {
            this.InvalidateCache();
            this.SuggestedActionsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears everything UpdateCurrentSymbol sets except lastSymbol and lastSymbolValid, which
        /// must keep the previous outcome for change detection.
        /// </summary>
        private void ResetCurrentSymbol()
        {
            this.currentSyntaxNode = null;
            this.currentSymbol = null;
            this.currentSymbolNameTextSpan = null;
            this.currentSymbolValid = false;
            this.currentTrackingSpan = null;
            this.currentDocument = null;
        }

        [EntryPoint]
        private void OnDocumentInfoResolved(object sender, EventArgs e)
        {
            var reference = (DocumentInfoReference) sender;
            // Unsubscribes first, so each resolution triggers a single update.
            reference.Resolved -= this.OnDocumentInfoResolved;
            this.UpdateCurrentSymbol();
        }


        private void InvalidateCache()
        {
            this.hasSuggestedAction = null;
        }


        
        /// <summary>
        /// When the requested range no longer overlaps the identifier, the symbol is re-resolved
        /// without raising the event and the cached flag is dropped. With no tracking span the
        /// symbol is invalid, so an uncached query evaluates to false.
        /// </summary>
        private async Task<bool> HasCachedSuggestedActionsAsync(SnapshotSpan range, CancellationToken cancellationToken)
        {
            if ( this.currentTrackingSpan != null)
            {
                 var current = this.currentTrackingSpan.GetSpan(range.Snapshot);

                if (!current.IntersectsWith(range))
                {
                    this.UpdateCurrentSymbol(raiseTagsChanged: false);
                    this.InvalidateCache();
                }

            }

            if (!this.hasSuggestedAction.HasValue)
            {
                // The result is cached until OnTagsChanged or a range miss clears it, so repeated
                // queries over the same identifier skip evaluation.
                this.hasSuggestedAction = await this.HasQuickActionAsync(cancellationToken);
            }

            return this.hasSuggestedAction.GetValueOrDefault();
        }

        void Dispose(bool disposing)
        {

            // The disposed flag turns a second call into a no-op instead of detaching the handlers
            // again.
            if (!this.disposed)
            {

                if (disposing)
                {
                    // Detaches exactly the editor handlers attached in the constructor, then
                    // disposes the quiet timer.
                    this.view.LayoutChanged -= this.OnLayoutChanged;
                    this.view.Caret.PositionChanged -= this.OnCaretPositionChanged;
                    this.buffer.ChangedLowPriority -= this.OnBufferChanged;
                    this.quietPeriodTimer.Dispose();
                    this.view = null;
                }

                this.disposed = true;
            }

        }



        /// <summary>
        /// Services used by UpdateCurrentSymbol and HasQuickActionAsync. UpdateCurrentSymbol checks
        /// IsInitialized before reading them, and HasQuickActionAsync uses them only for a valid
        /// symbol, which requires that check to have passed.
        /// </summary>
        private class ImportedServices : AsyncInitializedObject
        {
            public RoslynContextFactory ContextFactory { get; private set; }

            public RoslynQuickActionFilterEvaluator QuickActionContextEvaluator { get; private set; }

            public QuickActionProvider QuickActionProvider { get; private set; }

            public VisualStudioWorkspace Workspace { get; private set; }

            public IEditorOptions EditorOptions { get; private set; }
        }
    }

}

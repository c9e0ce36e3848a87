/*
 * Tracks the code element under the editor caret and reports to Visual Studio whether a quick
 * action is available there. It never supplies the action sets themselves. Caret moves, layout
 * changes and buffer edits either restart a half-second quiet-period timer or re-resolve the
 * element at once, and each timer tick re-resolves it. Resolution finds the Roslyn document by
 * file path, builds a context and stores the symbol, syntax node and a tracking span over its
 * identifier. When the symbol or its validity changes, the cached availability answer is cleared
 * and SuggestedActionsChanged is raised. HasSuggestedActionsAsync answers from that cache and runs
 * the quick-action evaluation only when the cache is empty.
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
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.SinceVS140.Services;
using PostSharp.VisualStudio.SinceVS140.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.Settings;
using QuietPeriodTimer = PostSharp.VisualStudio.View.QuietPeriodTimer;
using DocumentInfo = PostSharp.VisualStudio.Model.Code.DocumentInfo;

namespace PostSharp.VisualStudio.SinceVS140.View.SuggestedActions
{
    /// <summary>
    /// The constructor is protected, so instances come from a derived type. The fields below
    /// describe the last element resolved at the caret, and ResetCurrentSymbol clears them before
    /// each resolution.
    /// </summary>
    [Actor]
    class SuggestedActionSourceImpl : ISuggestedActionsSource, IDisposable, ITelemetryIdProvider<Guid>
    {
        [Reference]
        [Required]
        ITextBuffer buffer
        {
            get; set;
        }

        [Reference]
        readonly QuietPeriodTimer quietPeriodTimer;

        [Reference]
        Document currentDocument;
        [Reference]
        ISymbol currentSymbol;

        /// <summary>
        /// Holds the identifier's Roslyn line and character span, which UpdateCurrentSymbol
        /// converts into buffer positions.
        /// </summary>
        LinePositionSpan? currentSymbolNameTextSpan;
        /// <summary>
        /// Becomes true only after the tracking span has been created. While it is false,
        /// HasQuickAction answers false without evaluating anything.
        /// </summary>
        bool currentSymbolValid;
        [Reference]
        SyntaxNode currentSyntaxNode;
        /// <summary>
        /// The caret handler and HasCachedSuggestedActions use this span to decide whether the
        /// caret or the requested range is still on the resolved element.
        /// </summary>
        [Reference]
        ITrackingSpan currentTrackingSpan;
        bool disposed;
        /// <summary>
        /// Cached availability answer, where null means not yet computed. InvalidateCache sets it
        /// back to null.
        /// </summary>
        bool? hasSuggestedAction;
        /// <summary>
        /// The result of the previous resolution. The finally block compares against it to decide
        /// whether a change must be announced.
        /// </summary>
        [Reference]
        ISymbol lastSymbol;
        bool lastSymbolValid;

        [Reference]
        ITextView view;

        public event EventHandler<EventArgs> SuggestedActionsChanged;

        [Import, Reference]
        RoslynContextFactory contextFactory;

        [Import, Reference]
        RoslynQuickActionFilterEvaluator quickActionContextEvaluator;

        /// <summary>
        /// Lazy imports are created on the first access to Value.
        /// </summary>
        [Import, Reference]
        Lazy<QuickActionProvider> quickActionProvider;

        [Import, Reference]
        Lazy<IOptionsService> optionsService;

        [Import, Reference]
        VisualStudioWorkspace workspace;

        /// <summary>
        /// Returns no action sets for any input, so the visible behaviour of this source is its
        /// availability answer.
        /// </summary>
        public IEnumerable<SuggestedActionSet> GetSuggestedActions(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            return Enumerable.Empty<SuggestedActionSet>();
        }

        [ExceptionLogging]
        public async Task<bool> HasSuggestedActionsAsync(ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range, CancellationToken cancellationToken)
        {
            return await this.HasCachedSuggestedActions(range, cancellationToken);
        }

        public bool TryGetTelemetryId(out Guid telemetryId)
        {
            telemetryId = Guid.Empty;
            return false;
        }

        [ExceptionLogging]
        public void Dispose()
        {
            this.Dispose(true);
        }

        protected SuggestedActionSourceImpl(ITextBuffer buffer, ITextView view, ICompositionService compositionService)
        {
            // A restart postpones Tick until 0.5 seconds pass with no further restart.
            this.quietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds(0.5));

            this.buffer = buffer;
            this.view = view;
            this.view.LayoutChanged += this.OnLayoutChanged;
            this.view.Caret.PositionChanged += this.OnCaretPositionChanged;

            this.buffer.ChangedLowPriority += this.OnBufferChanged;

            this.quietPeriodTimer.Tick += this.OnTick;
            // Fills the [Import] fields from the composition service. The handlers subscribed
            // above rely on these fields.
            AttributedModelServices.SatisfyImportsOnce(compositionService, this);
        }



        [ExceptionLogging]
        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // Layout changes do not resolve the element directly. They only push the next tick
            // back by the quiet period.
            this.quietPeriodTimer.Restart();
        }

        /// <summary>
        /// Clears the current state first, so any early return leaves no valid element. The
        /// raiseTagsChanged flag is forwarded to the second overload.
        /// </summary>
        void UpdateCurrentSymbol(bool raiseTagsChanged = true)
        {
            TraceUtility.TraceInformation("SuggestedActionSource.UpdateCurrentCodeElement");
            this.ResetCurrentSymbol();

            // Returns from this overload happen before the second overload's finally block, so
            // nothing is announced here. The cleared state is compared with lastSymbol only on the
            // next call that reaches the second overload.
            if (this.optionsService == null)
            {
                TraceUtility.TraceInformation("  options service not available");
                return;
            }

            if (this.optionsService.Value == null)
            {
                TraceUtility.TraceInformation("  options service not loaded");
                return;
            }

            if (this.optionsService.Value.EditorOptions == null)
            {
                TraceUtility.TraceInformation("  editor options not available");
                return;
            }

            // When the editor option ShowSmartTags is off, the element stays cleared and no quick
            // action is reported.
            if (!this.optionsService.Value.EditorOptions.ShowSmartTags)
            {
                TraceUtility.TraceInformation("  feature disabled");
                return;
            }


            // If the document info is not yet known, GetDocumentInfo subscribes
            // OnDocumentInfoResolved, which retries this method when the info arrives.
            var documentInfo = this.GetDocumentInfo(this.buffer);


            if (documentInfo == null)
            {
                TraceUtility.TraceInformation("  no DocumentInfo");
                return;
            }

            if (this.workspace.CurrentSolution == null)
            {
                TraceUtility.TraceInformation("  no CurrentSolution");
                return;
            }

            // Several documents can share one file path, and only the first id returned is used.
            var documentId = this.workspace.CurrentSolution.GetDocumentIdsWithFilePath(documentInfo.FileName).FirstOrDefault();

            if (documentId == null)
            {
                TraceUtility.TraceInformation("  no documentId");
                return;
            }

            var document = this.workspace.CurrentSolution.GetDocument(documentId);

            if (document == null)
            {
                TraceUtility.TraceInformation("  no documentId");
                return;
            }

            // The document is stored before the model checks. If a check fails, currentDocument
            // stays set while currentSymbolValid remains false.
            this.currentDocument = document;

            // TryGetSemanticModel succeeds only when Roslyn already holds the model, so this
            // method does not force a compilation. A later tick or event retries.
            if ( !document.TryGetSemanticModel(out var semanticModel))
            {
                TraceUtility.TraceInformation("  no semantic model.");
                return;
            }

            if (!document.TryGetSyntaxRoot(out var syntax))
            {
                TraceUtility.TraceInformation("  no syntax");
                return;
            }

            this.UpdateCurrentSymbol(semanticModel, syntax, raiseTagsChanged);
        }

        [ExceptionLogging]
        void UpdateCurrentSymbol(SemanticModel semanticModel, SyntaxNode syntaxRoot, bool raiseTagsChanged = true)
        {
            try
            {
                // A null context means there is no element at the caret that quick actions can
                // work with.
                var context = this.contextFactory.Create(this.currentDocument, this.view, this.buffer, semanticModel, syntaxRoot);

                if (context == null)
                {
                    TraceUtility.TraceInformation("  quick action context not available");
                    return;
                }

                var identifierLocation = context.SyntaxNode.GetIdentifierLocation();

                if (identifierLocation == null)
                {
                    TraceUtility.TraceInformation("  no identifierLocation");
                    return;
                }

                // Stored before the snapshot check, so the span can be present even when the
                // element ends up invalid.
                this.currentSymbolNameTextSpan = identifierLocation.GetLineSpan().Span;

                var currentTextSnapshot = this.buffer.CurrentSnapshot;

                if (currentTextSnapshot == null)
                {
                    TraceUtility.TraceInformation("  no snapshot");
                    return;
                }

                // Roslyn line numbers are zero-based, like the snapshot's.
                var lineNumber = this.currentSymbolNameTextSpan.Value.Start.Line;
                var currentSymbolStart = currentTextSnapshot.GetLineFromLineNumber(lineNumber)
                                                            .Start.Position;
                // The Roslyn character offsets are added to the line start. With a line starting at
                // 100 and characters 8..12, the span is 108..112.
                var span = Span.FromBounds(currentSymbolStart + this.currentSymbolNameTextSpan.Value.Start.Character,
                                           currentSymbolStart + this.currentSymbolNameTextSpan.Value.End.Character);

                // CreateTrackingSpan throws ArgumentOutOfRangeException when the computed span
                // lies outside the current snapshot. In that case the element stays invalid.
                try
                {
                    // EdgeInclusive makes insertions at either edge grow the span, so typing at
                    // the end of an identifier keeps the caret inside it.
                    this.currentTrackingSpan = currentTextSnapshot.CreateTrackingSpan(
                                                                   span,
                                                                   SpanTrackingMode
                                                                      .EdgeInclusive,
                                                                   TrackingFidelityMode
                                                                      .Forward);
                }
                catch (ArgumentOutOfRangeException)
                {
                    TraceUtility.TraceInformation("  cannot create tracking span");

                    return;
                }

                TraceUtility.TraceInformation("  success: we have a valid code element");
                // These fields are assigned only after every step above has succeeded.
                this.currentSymbol = context.Symbol;
                this.currentSyntaxNode = context.SyntaxNode;
                this.currentSymbolValid = true;
            }
            finally
            {
                // The finally block runs on every exit from this overload, including early
                // returns. ISymbol is compared by reference, so an equivalent symbol from a new
                // compilation still counts as a change.
                if (this.currentSymbolValid != this.lastSymbolValid || this.currentSymbol != this.lastSymbol)
                {
                    // HasCachedSuggestedActions passes false here because it clears the cache
                    // itself and must not raise the event while answering a query.
                    if (raiseTagsChanged)
                    {
                        this.OnTagsChanged();
                    }
                }

                // The last values are recorded even when the event is suppressed, so a suppressed
                // change is not announced later either.
                this.lastSymbol = this.currentSymbol;
                this.lastSymbolValid = this.currentSymbolValid;
            }
        }

        private DocumentInfo GetDocumentInfo(ITextBuffer buffer)
        {
            var documentInfoProperty =
                DocumentInfoReference.Get(buffer);
            var documentInfo = documentInfoProperty.DocumentInfo;

            if (documentInfo == null)
            {
                // The handler removes itself when Resolved fires, which makes the retry a one-time
                // call.
                documentInfoProperty.Resolved += this.OnDocumentInfoResolved;
            }

            return documentInfo;
        }

        [ExceptionLogging]
        async Task<bool> HasQuickAction(CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("QuickActionSource.HasQuickAction");
            // An invalid element yields false, and HasCachedSuggestedActions caches that answer
            // like any other.
            if (!this.currentSymbolValid)
            {
                TraceUtility.TraceInformation("  current code element is invalid");
                return false;
            }

            // A fresh evaluation cache is scoped to this one check and disposed when it returns.
            using (var cache = new QuickActionEvaluationCache(nameof(SuggestedActionSource) + "." + nameof(this.HasQuickAction)))
            {
                var actionContext = await this.quickActionContextEvaluator.CreateContext(this.currentSymbol,
                                                                                         this.currentSyntaxNode,
                                                                                         this.currentDocument,
                                                                                         cancellationToken, cache);
                if (actionContext == null)
                {
                    TraceUtility.TraceInformation("  cannot create context");
                    return false;
                }

                // The first call here creates the provider through the Lazy import.
                return this.quickActionProvider.Value.HasQuickAction(actionContext, cancellationToken);
            }
        }

        void OnTagsChanged()
        {
            // The cache is cleared before the event, so handlers that query availability trigger a
            // new evaluation.
            this.InvalidateCache();

            this.SuggestedActionsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Leaves lastSymbol, lastSymbolValid and hasSuggestedAction untouched. The comparison in
        /// UpdateCurrentSymbol and the cache are handled by their own callers.
        /// </summary>
        void ResetCurrentSymbol()
        {
            this.currentSyntaxNode = null;
            this.currentSymbol = null;
            this.currentSymbolNameTextSpan = null;
            this.currentSymbolValid = false;
            this.currentTrackingSpan = null;
            this.currentDocument = null;
        }

        [EntryPoint]
        [ExceptionLogging]
        void OnDocumentInfoResolved(object sender, EventArgs e)
        {
            // The sender is the DocumentInfoReference that GetDocumentInfo subscribed to.
            DocumentInfoReference property = (DocumentInfoReference) sender;
            property.Resolved -= this.OnDocumentInfoResolved;

            this.UpdateCurrentSymbol();
        }

        private void InvalidateCache()
        {
            this.hasSuggestedAction = null;
        }

        /// <summary>
        /// Example: the tracked identifier covers 108..112 and the query range is 200..210. They do
        /// not intersect, so the element is re-resolved without an event and the cache is cleared
        /// before evaluating. With no tracking span, the cached answer is reused.
        /// </summary>
        async Task<bool> HasCachedSuggestedActions(SnapshotSpan range, CancellationToken cancellationToken)
        {
            if (this.currentTrackingSpan != null )
            {
                if (!this.currentTrackingSpan.GetSpan(range.Snapshot).IntersectsWith(range))
                {
                    UpdateCurrentSymbol(false);
                    this.InvalidateCache();
                }
            }

            // The evaluation runs once and is then reused until InvalidateCache or OnTagsChanged
            // clears the cache.
            if (this.hasSuggestedAction == null)
            {
                this.hasSuggestedAction = await this.HasQuickAction(cancellationToken);
            }

            return this.hasSuggestedAction.Value;
        }

        /// <summary>
        /// The view events and the buffer's ChangedLowPriority handler are unsubscribed. The
        /// timer's Tick handler remains attached.
        /// </summary>
        void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The public Dispose passes true, so this branch runs on the first call.
                if (disposing)
                {
                    this.view.LayoutChanged -= this.OnLayoutChanged;
                    this.view.Caret.PositionChanged -= this.OnCaretPositionChanged;
                    this.buffer.ChangedLowPriority -= this.OnBufferChanged;

                    this.quietPeriodTimer.Dispose();
                    this.view = null;
                }

                // Later calls find disposed set and do nothing.
                this.disposed = true;
            }
        }

        [EntryPoint]
        [ExceptionLogging]
        void OnTick(object sender, EventArgs e)
        {
            TraceUtility.TraceInformation("Smart tag: OnTick");
            // Resolution after a quiet period announces changes to listeners.
            this.UpdateCurrentSymbol(true);
        }

        [EntryPoint]
        [ExceptionLogging]
        void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            // The tracking span is trusted only when the buffer's current version matches the
            // view's snapshot version. Otherwise resolution waits for the quiet period.
            if (this.currentTrackingSpan != null && this.currentTrackingSpan.TextBuffer.CurrentSnapshot.Version.VersionNumber == this.view.TextSnapshot.Version.VersionNumber )
            {
                // Example: the tracked span is 108..112 and the caret moves to 115, so the element
                // is resolved again at once. A caret at 110 leaves everything unchanged.
                if (this.buffer.CurrentSnapshot != this.view.Caret.Position.BufferPosition.Snapshot
                    || !this.currentTrackingSpan.GetSpan(this.buffer.CurrentSnapshot).Contains(this.view.Caret.Position.BufferPosition))
                {
                    this.UpdateCurrentSymbol();
                }
            }
            else
            {
                TraceUtility.TraceInformation("Smart tag: restart quiet period.");
                this.quietPeriodTimer.Restart();
            }
        }

        [EntryPoint]
        [ExceptionLogging]
        void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            // Any edit drops a valid element immediately and announces the change. Because
            // lastSymbolValid is not updated here, a later resolution of the same symbol object
            // raises no further event.
            if (this.currentSymbolValid)
            {
                this.ResetCurrentSymbol();
                this.OnTagsChanged();
            }
            else
            {
                // Without a valid element, edits only postpone the next resolution.
                this.quietPeriodTimer.Restart();
            }
        }
    }
}

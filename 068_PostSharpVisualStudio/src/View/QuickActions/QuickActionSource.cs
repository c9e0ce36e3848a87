/*
 * Tracks which code element name the editor caret is on and offers quick actions for it. Layout,
 * caret and buffer events either clear the state at once, re-resolve at once, or restart a
 * half-second quiet-period timer whose tick calls UpdateCurrentCodeElement. That method resolves
 * the element at the caret through PositionToCodeElementMappingService, checks that the caret lies
 * inside the element's name, and stores a tracking span over that name. Derived classes implement
 * OnTagsChanged and call GetQuickActions or HasQuickAction, which give nothing while the element
 * state is invalid. The last* fields let OnTagsChanged fire only when the resolved element or its
 * validity changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Extensibility;
using PostSharp.HQ;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.View.QuickActions
{
    internal abstract class QuickActionSource : IDisposable
    {
        /// <summary>
        /// MEF fills these imports in the constructor through SatisfyImportsOnce; Lazy defers
        /// creating the provider and options service until first use.
        /// </summary>
        [Import]
        private Lazy<QuickActionProvider> quickActionProvider;

        [Import]
        private Lazy<IOptionsService> optionsService;
        
        [Import]
        private IQuickActionContextFilterEvaluator quickActionContextEvaluator;

        [Required]
        private ITextBuffer buffer { get; set; }

        /// <summary>
        /// Set by UpdateCurrentCodeElement and not cleared by ResetCurrentCodeElement, so it can
        /// hold a stale value; GetQuickActions and HasQuickAction read it only while
        /// currentCodeElementValid is true.
        /// </summary>
        private FileCodeModel currentFileCodeModel;
        private IVsHierarchy currentHierarchy;

        private bool disposed;
        private ITextView view;

        private CodeElement currentCodeElement;
        /// <summary>
        /// Element and validity from the previous update, compared in its finally block to decide
        /// whether OnTagsChanged must be raised.
        /// </summary>
        private CodeElement lastCodeElement;

        /// <summary>
        /// Line is 1-based; StartColumn is compared after subtracting 1, EndColumn as is, against a
        /// 0-based caret column.
        /// </summary>
        private TextBufferRange currentCodeElementNameTextRange;

        /// <summary>
        /// True only after every check in UpdateCurrentCodeElement passed and the tracking span was
        /// created.
        /// </summary>
        private bool currentCodeElementValid;

        private ITrackingSpan currentTrackingSpan;

        private bool lastCodeElementValid;
        /// <summary>
        /// Coalesces bursts of layout, caret and edit events: the update runs only after 0.5 s
        /// without a restart.
        /// </summary>
        private readonly QuietPeriodTimer quietPeriodTimer;

        protected ITextBuffer Buffer
        {
            get { return buffer; }
        }

        protected abstract void OnTagsChanged();

        /// <summary>
        /// Non-null exactly when currentCodeElementValid is true, since both are set together and
        /// cleared together.
        /// </summary>
        protected ITrackingSpan CurrentTrackingSpan
        {
            get { return this.currentTrackingSpan; }
        }

        internal QuickActionSource([Required] ITextBuffer buffer, [Required] ITextView view, [Required] System.ComponentModel.Composition.ICompositionService compositionService)
        {
            // Created before the events are hooked, because the handlers restart this timer.
            this.quietPeriodTimer = new  QuietPeriodTimer( TimeSpan.FromSeconds(0.5));

            this.buffer = buffer;
            this.view = view;

            this.view.LayoutChanged += this.OnLayoutChanged;
            this.view.Caret.PositionChanged += this.OnCaretPositionChanged;
            this.buffer.ChangedLowPriority += this.OnBufferChanged;

            this.quietPeriodTimer.Tick += this.OnTick;
               
            // Fills the [Import] fields; until this returns they are null.
            AttributedModelServices.SatisfyImportsOnce(compositionService, this);
        }

        [OnExceptionPolicy(typeof(ReportExceptionPolicy))]
        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            // Don't recompute the whole code if there is  a valid tracking span.
            if (this.currentCodeElementValid)
            {
                // An edit may have moved or renamed the element, so the state is dropped and tags
                // are refreshed at once; no recompute is scheduled here, but the next caret move
                // finds a null span and restarts the timer.
                this.ResetCurrentCodeElement();

                this.OnTagsChanged();
            }
            else
            {
                // With no valid element, wait for a quiet period after the last edit before
                // resolving again.
                this.quietPeriodTimer.Restart();
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            TraceUtility.TraceInformation( "Smart tag: OnTick");

            this.UpdateCurrentCodeElement();
        }

        [OnExceptionPolicy(typeof(ReportExceptionPolicy))]
        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            // We try to avoid recomputing the current code element if the caret has not moved outside
            // from the current code element. Note that the view.TextSnapshot and the caret position come
            // from the same source and there is alas no locking, so we have to test VersionNumber to
            // make sure that the caret position matches the text snapshot.
            if (this.currentTrackingSpan != null &&
                this.currentTrackingSpan.TextBuffer.CurrentSnapshot.Version.VersionNumber == this.view.TextSnapshot.Version.VersionNumber)
            {
                // Caret still inside the element name: nothing to do. Caret left it: resolve
                // immediately rather than waiting for the timer.
                if (!this.currentTrackingSpan.GetSpan(this.buffer.CurrentSnapshot).Contains(this.view.Caret.Position.BufferPosition))
                {
                    this.UpdateCurrentCodeElement();
                }
            }
            else
            {
                TraceUtility.TraceInformation("Smart tag: restart quiet period.");
                // No span, or the buffer and view snapshots differ, so the caret position cannot
                // be trusted yet.
                this.quietPeriodTimer.Restart();
            }
        }

        /// <summary>
        /// Callers pass false to refresh the state without notifying; the finally block still
        /// updates the last* fields.
        /// </summary>
        protected void UpdateCurrentCodeElement(bool raiseTagsChanged = true)
        {
            TraceUtility.TraceInformation("AddAspectsSmartTagger.UpdateCurrentCodeElement");

            try
            {
                // Reset first so that every early return below leaves the state invalid.
                this.ResetCurrentCodeElement();

                // Test settings.
                if (!this.optionsService.Value.EditorOptions.ShowSmartTags)
                {
                    TraceUtility.TraceInformation("  feature disabled");
                    return;
                }


             
                // Test the view.
                if (this.view == null)
                {
                    TraceUtility.TraceInformation("  no view");
                    return;
                }

                ITextSnapshot snapshot = this.buffer.CurrentSnapshot;

                // Test the buffer snapshot.
                if (snapshot == null || snapshot.Length == 0)
                {
                    TraceUtility.TraceInformation("  no snapshot");
                    return;
                }

                // Get the caret.
                if (this.view.Caret == null)
                {
                    TraceUtility.TraceInformation("  no caret");
                    return;
                }
              
                SnapshotPoint caretPosition = this.view.Caret.Position.BufferPosition;
                ITextSnapshotLine line = caretPosition.GetContainingLine();
                if (line == null)
                {
                    TraceUtility.TraceInformation("  no containing line");
                    return;
                }
                // 0-based column; for example a caret at position 105 on a line starting at 100
                // gives 5.
                int caretPositionInLine = caretPosition.Position - line.Start;

                // Resolve the code element at the caret position.
                DocumentInfo documentInfo;
     
                // The line number is passed 1-based. OnDocumentInfoResolved is given as a
                // callback; it re-runs this method when a DocumentInfoReference raises Resolved.
                if (!PositionToCodeElementMappingService.GetCodeElementAtPosition(this.buffer, line.LineNumber + 1, caretPositionInLine, null, this.OnDocumentInfoResolved, out this.currentCodeElement, out documentInfo))
                {
                    TraceUtility.TraceInformation("  no CodeElement at caret");
                    return;
                }

                // Elements that cannot be a multicast target get no quick actions.
                if (this.currentCodeElement.ToMulticastTarget() == MulticastTargets.None)
                {
                    TraceUtility.TraceInformation("  CodeElement not of a supported type");
                    this.currentCodeElement = null;
                    return;
                }

                ILanguageAdapter languageAdapter;

                if (!documentInfo.TryGetActiveFileCodeModel(out this.currentFileCodeModel, out languageAdapter))
                {
                    TraceUtility.TraceInformation("  no FileCodeModel");
                    this.currentCodeElement = null;
                    return;
                }

                this.currentHierarchy = documentInfo.VsHierarchy;

                this.currentCodeElementNameTextRange = languageAdapter.CodeLocator.GetCodeLocation(this.currentCodeElement);

                // Here currentCodeElement stays set while validity stays false, which still counts
                // as a change in the finally block.
                if (this.currentCodeElementNameTextRange == null)
                {
                    TraceUtility.TraceInformation("  cannot get text range for code element");
                    return;
                }

                // Check the caret is inside the code element name.
                if (line.LineNumber + 1 != this.currentCodeElementNameTextRange.Line ||
                    caretPositionInLine < this.currentCodeElementNameTextRange.StartColumn - 1 ||
                    caretPositionInLine > this.currentCodeElementNameTextRange.EndColumn)
                {
                    TraceUtility.TraceInformation("  caret not inside code element name");
                    return;
                }

                ITextSnapshot viewSnapshot = this.view.TextSnapshot;
                // The range's Line is 1-based, so subtract 1 for the snapshot API.
                int lineStart = viewSnapshot.GetLineFromLineNumber( this.currentCodeElementNameTextRange.Line-1).Start.Position;

                // Example: lineStart 200, StartColumn 5, EndColumn 9 gives span 204 to 208, four
                // characters; the caret check above accepted columns 4 through 9.
                Span span = Span.FromBounds(
                    lineStart + this.currentCodeElementNameTextRange.StartColumn - 1,
                    lineStart + this.currentCodeElementNameTextRange.EndColumn - 1);


                if ( viewSnapshot == null)
                {
                    TraceUtility.TraceInformation("  no text snapshot");
                    return;
                }

                try
                {
                    // EdgeInclusive lets the span grow when text is typed at its ends, so the
                    // caret test in OnCaretPositionChanged still matches; a span beyond the
                    // snapshot throws ArgumentOutOfRangeException.
                    this.currentTrackingSpan = viewSnapshot.CreateTrackingSpan(span, SpanTrackingMode.EdgeInclusive, TrackingFidelityMode.UndoRedo);
                }
                catch (ArgumentOutOfRangeException)
                {
                    TraceUtility.TraceInformation("  cannot create tracking span");
                    return;
                }

                TraceUtility.TraceInformation("  success: we have a valid code element");
                this.currentCodeElementValid = true;
            }
            catch (TransientCodeModelException ex)
            {
                // Transient errors happen when Visual Studio is busy with other things, or when we try
                // to get the current code element while the document is being analyzed. Silently ignore
                // these errors.
                TraceUtility.TraceError(ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString());
            }
            finally
            {
                // Runs on every exit, including early returns and transient errors. Elements are
                // compared by reference.
                if (this.currentCodeElementValid != this.lastCodeElementValid ||
                    this.currentCodeElement != this.lastCodeElement)
                {
                    if ( raiseTagsChanged)
                        this.OnTagsChanged();
                }

                // Saved unconditionally so the next update compares against this result.
                this.lastCodeElement = this.currentCodeElement;
                this.lastCodeElementValid = this.currentCodeElementValid;
            }
            
        }

     
        /// <summary>
        /// Returns null rather than an empty list when the element is invalid or no context could
        /// be created.
        /// </summary>
        protected async Task<List<QuickActionInstanceViewModel>> GetQuickActions(CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("QuickActionSource.GetQuickActions");

            if (!this.currentCodeElementValid)
            {
                TraceUtility.TraceInformation("  current code element is invalid");
                return null;
            }

            QuickActionContext quickActionContext =
                await
                    this.quickActionContextEvaluator.CreateContext(this.currentHierarchy, this.currentFileCodeModel,
                        this.currentCodeElement, this.buffer, cancellationToken);

            if (quickActionContext == null)
            {
                TraceUtility.TraceInformation("  cannot create context");
                return null;
            }

            return
                this.quickActionProvider.Value.GetActionInstancesViewModel(quickActionContext, cancellationToken).ToList();
        }

        /// <summary>
        /// Same checks as GetQuickActions, but asks the provider only whether any action exists.
        /// </summary>
        protected async Task<bool> HasQuickAction(CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("QuickActionSource.HasQuickAction");

            if (!this.currentCodeElementValid)
            {
                TraceUtility.TraceInformation("  current code element is invalid");
                return false;
            }

            QuickActionContext quickActionContext =
                await
                    this.quickActionContextEvaluator.CreateContext(this.currentHierarchy, this.currentFileCodeModel,
                        this.currentCodeElement, this.buffer, cancellationToken);

            if (quickActionContext == null)
            {
                TraceUtility.TraceInformation("  cannot create context");
                return false;
            }

            return this.quickActionProvider.Value.HasQuickAction(quickActionContext, cancellationToken);
        }

        /// <summary>
        /// Leaves currentFileCodeModel and currentHierarchy untouched; they are overwritten on the
        /// next successful resolution.
        /// </summary>
        private void ResetCurrentCodeElement()
        {
            this.currentCodeElement = null;
            this.currentCodeElementNameTextRange = null;
            this.currentCodeElementValid = false;
            this.currentTrackingSpan = null;
        }

        [OnExceptionPolicy(typeof(ReportExceptionPolicy))]
        private void OnDocumentInfoResolved(object sender, EventArgs e)
        {
            DocumentInfoReference documentInfoReference = (DocumentInfoReference)sender;
            // Unsubscribing makes each resolved reference trigger a single recompute.
            documentInfoReference.Resolved -= this.OnDocumentInfoResolved;
            this.UpdateCurrentCodeElement();
        }

        [OnExceptionPolicy(typeof(ReportExceptionPolicy))]
        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            // Scrolling or relayout may change what is under the caret, so resolve again after the
            // quiet period.
            this.quietPeriodTimer.Restart();

        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // The disposed flag makes repeated calls do nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.view.LayoutChanged -= this.OnLayoutChanged;
                    this.view.Caret.PositionChanged -= this.OnCaretPositionChanged;
                    this.buffer.ChangedLowPriority -= this.OnBufferChanged;
                    this.quietPeriodTimer.Dispose();
                    // With the view cleared, a late UpdateCurrentCodeElement returns at the "no
                    // view" check.
                    this.view = null;
                }

                this.disposed = true;
            }
        }

    }
}

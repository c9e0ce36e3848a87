/*
 * Shows one smart tag over the identifier of the code element at the caret in a Visual Studio
 * editor, offering the quick actions available for that element. Caret moves, layout changes and
 * buffer edits either refresh the element at once or restart a half-second quiet-period timer
 * whose tick calls UpdateCurrentCodeElement. That method resolves a context from the view and
 * buffer, turns its one-based line and column range into a tracking span, and stores the element,
 * file code model and hierarchy as shared state. GetTags reads that state to build a Factoid smart
 * tag, and TagsChanged is raised over the whole buffer when the element or its validity changes.
 */
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Aspects;
using PostSharp.Constraints;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.QuickActions;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using CodeElement = EnvDTE.CodeElement;
using CodeFunction = EnvDTE.CodeFunction;
using CodeNamespace = EnvDTE.CodeNamespace;
using CodeType = EnvDTE.CodeType;
using FileCodeModel = EnvDTE.FileCodeModel;

namespace PostSharp.VisualStudio.View.SmartTags
{
    [ThreadAffine]
    internal sealed class PsSmartTagger : ITagger<SmartTag>
    {
        [Reference] [Required] private ITextBuffer buffer;
        [Reference] private readonly ISmartTagBroker smartTagBroker;
        private bool disposed;
        [Reference] private ITextView view;
        #region Current code element

        [Reference] private CodeElement currentCodeElement;

        /// <summary>
        /// Holds the element seen at the end of the previous update; the finally block of
        /// UpdateCurrentCodeElement compares it, with lastCodeElementValid, against the current
        /// values to decide whether tags changed.
        /// </summary>
        [Reference] private CodeElement lastCodeElement;
        private bool currentCodeElementValid;
        /// <summary>
        /// Covers the identifier of the current element; it is used both to test whether the caret
        /// has left the element and as the span of the returned tag.
        /// </summary>
        [Reference] private ITrackingSpan currentTrackingSpan;
        private bool lastCodeElementValid;
        /// <summary>
        /// Restarted by layout, caret and buffer events, so its Tick fires only after activity
        /// pauses for the half second set in the constructor.
        /// </summary>
        [Reference] private readonly QuietPeriodTimer quietPeriodTimer;
        [Reference] private FileCodeModel currentFileCodeModel;
        [Reference] private IVsHierarchy currentHierarchy;
        /// <summary>
        /// The four imported fields are filled by SatisfyImportsOnce at the end of the constructor.
        /// </summary>
        [Import]
        [Reference]
        private DteQuickActionContextEvaluator quickActionContextEvaluator;

        [Reference]
        [Import]
        private Lazy<QuickActionProvider> quickActionProvider;

        [Reference]
        [Import]
        private Lazy<IOptionsService> optionsService;

        [Reference]
        [Import]
        private DteQuickActionContextFactory contextFactory;
        #endregion

        /// <summary>
        /// While an element is valid, any edit discards it and removes the tag at once, without
        /// restarting the timer; otherwise the refresh is deferred until typing pauses.
        /// </summary>
        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
          
            if (this.currentCodeElementValid)
            {
                this.ResetCurrentCodeElement();
                this.OnTagsChanged();
            }
            else
            {
                this.quietPeriodTimer.Restart();
            }
        }

        [Dispatched]
        private void OnTick(object sender, EventArgs e)
        {
            TraceUtility.TraceInformation("Smart tag: OnTick");
            this.UpdateCurrentCodeElement();
        }

        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
          
            // The span is mapped and tested only when the buffer and view snapshots have the same
            // version; a caret inside the span keeps the current element, and one outside triggers
            // an immediate update.
            if (this.currentTrackingSpan != null && this.currentTrackingSpan.TextBuffer.CurrentSnapshot.Version.VersionNumber == this.view.TextSnapshot.Version.VersionNumber)
            {
                var span = this.currentTrackingSpan.GetSpan(this.buffer.CurrentSnapshot);

                if (!span.Contains(this.view.Caret.Position.BufferPosition))
                {
                    this.UpdateCurrentCodeElement();
                }
            }
            else
            {
                // With no span yet or with snapshots out of step, the refresh is left to the
                // timer.
                TraceUtility.TraceInformation("Smart tag: restart quiet period.");
                this.quietPeriodTimer.Restart();
            }
        }

        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
          
            this.quietPeriodTimer.Restart();
        }

        [Dispatched]
        private void UpdateCurrentCodeElement(bool raiseTagsChanged = true)
        {
          
            TraceUtility.TraceInformation("AddAspectsSmartTagger.UpdateCurrentCodeElement");

            try
            {
                // Resetting first means every early return below leaves the element invalid.
                this.ResetCurrentCodeElement();

                if (!this.optionsService.Value.EditorOptions.ShowSmartTags)
                {
                    TraceUtility.TraceInformation("  feature disabled");
                    return;
                }

                // OnDocumentInfoResolved is passed along, and it reruns this method when its
                // DocumentInfoReference sender raises Resolved.
                var context = this.contextFactory.Create(this.view, this.buffer, OnDocumentInfoResolved);
                if (context == null)
                {
                    TraceUtility.TraceInformation("  no context available");
                    return;
                }

                if (context.CodeElementIdentifierRange == null)
                {
                    TraceUtility.TraceInformation("  no context.CodeElementIdentifierRange");
                    return;
                }

                var snapshot = this.buffer.CurrentSnapshot;
                if (snapshot == null)
                {
                    TraceUtility.TraceInformation("  no snapshot");
                    return;
                }

                var lineStartPos = snapshot.GetLineFromLineNumber(context.CodeElementIdentifierRange.Line - 1).Start.Position;
                var span =
                    Span.FromBounds(
                        lineStartPos + context.CodeElementIdentifierRange.StartColumn - 1,
                        lineStartPos + context.CodeElementIdentifierRange.EndColumn - 1);

                try
                {
                    // EdgeInclusive lets the span grow with text typed at its edges; a range that
                    // falls outside the current snapshot throws and leaves the element invalid.
                    this.currentTrackingSpan = snapshot.CreateTrackingSpan(span, SpanTrackingMode.EdgeInclusive, TrackingFidelityMode.UndoRedo);
                }
                catch (ArgumentOutOfRangeException)
                {
                    TraceUtility.TraceInformation("  cannot create tracking span");
                    return;
                }

                TraceUtility.TraceInformation("  success: we have a valid code element");

                // These fields are assigned only after the tracking span exists, so a valid
                // element always has a non-null span.
                this.currentCodeElement = context.CodeElement;
                this.currentFileCodeModel = context.FileCodeModel;
                this.currentHierarchy = context.Hierarchy;
                this.currentCodeElementValid = true;
            }
            catch (TransientCodeModelException ex)
            {
                TraceUtility.TraceError(ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString());
            }
            finally
            {
                // Runs on every exit path; TagsChanged fires only when validity or element
                // identity changed, and raiseTagsChanged false suppresses it while the last values
                // are still recorded.
                if (this.currentCodeElementValid != this.lastCodeElementValid || this.currentCodeElement != this.lastCodeElement)
                {
                    if (raiseTagsChanged)
                        this.OnTagsChanged();
                }

                this.lastCodeElement = this.currentCodeElement;
                this.lastCodeElementValid = this.currentCodeElementValid;
            }
        }

        /// <summary>
        /// Returns null when no element is valid or no context can be built; otherwise it returns
        /// the provider's view models as a list.
        /// </summary>
        private async Task<List<QuickActionInstanceViewModel>> GetQuickActions(CancellationToken cancellationToken)
        {
          
            TraceUtility.TraceInformation("QuickActionSource.GetQuickActions");

            if (!this.currentCodeElementValid)
            {
                TraceUtility.TraceInformation("  current code element is invalid");
                return null;
            }

            var context = await this.quickActionContextEvaluator.CreateContext(this.currentHierarchy, this.currentFileCodeModel, this.currentCodeElement, this.buffer, cancellationToken);
            if (context == null)
            {
                TraceUtility.TraceInformation("  cannot create context");
                return null;
            }

            var quickActions = this.quickActionProvider.Value.GetActionInstancesViewModel(context, cancellationToken).ToList();

            return quickActions;
        }

        /// <summary>
        /// Applies the same gating as GetQuickActions but returns only the provider's yes or no
        /// answer.
        /// </summary>
        private async Task<bool> HasQuickAction(CancellationToken cancellationToken)
        {
          
            TraceUtility.TraceInformation("QuickActionSource.HasQuickAction");

            if (!this.currentCodeElementValid)
            {
                TraceUtility.TraceInformation("  current code element is invalid");
                return false;
            }

            var context = await this.quickActionContextEvaluator.CreateContext(this.currentHierarchy, this.currentFileCodeModel, this.currentCodeElement, this.buffer, cancellationToken);
            if (context == null)
            {
                TraceUtility.TraceInformation("  cannot create context");
                return false;
            }

            return this.quickActionProvider.Value.HasQuickAction(context, cancellationToken);
        }

        private ITagSpan<SmartTag> GetTag()
        {
          

            // No new tag is offered while a smart tag session is already active in this view.
            if (this.smartTagBroker.IsSmartTagActive(this.view))
            {
                TraceUtility.TraceInformation("  code action is already active.");
                return null;
            }

            // Blocks the calling thread on the asynchronous lookup, with no cancellation.
            var actions = this.GetQuickActions(CancellationToken.None).GetAwaiter().GetResult();

            if (actions == null || actions.Count == 0)
            {
                TraceUtility.TraceInformation("  no eligible quick action");
                return null;
            }

            // Each view model becomes one PsSmartTagAction inside a single action set.
            SmartTagActionSet set = new SmartTagActionSet(
                actions
                    .Select(x=>new PsSmartTagAction(x))
                    .Cast<ISmartTagAction>()
                    .ToList()
                    .AsReadOnly()
                    );

            List<SmartTagActionSet> setList = new List<SmartTagActionSet>();
            setList.Add(set);

            // currentTrackingSpan is non-null here because actions are returned only for a valid
            // element.
            return new TagSpan<SmartTag>(
                this.currentTrackingSpan.GetSpan(this.buffer.CurrentSnapshot),  new SmartTag(SmartTagType.Factoid, setList.AsReadOnly()));
          
        }


        /// <summary>
        /// Leaves the last values, the file code model and the hierarchy untouched, so the next
        /// comparison can still detect a change.
        /// </summary>
        private void ResetCurrentCodeElement()
        {
          
            this.currentCodeElement = null;
            this.currentCodeElementValid = false;

            this.currentTrackingSpan = null;
        }


        private void OnDocumentInfoResolved(object sender, EventArgs e)
        {
          

            ((DocumentInfoReference)sender).Resolved -= this.OnDocumentInfoResolved;

            this.UpdateCurrentCodeElement();
        }



        /// <summary>
        /// The requested spans are ignored; at most one tag is yielded, wherever the current
        /// element lies.
        /// </summary>
        public IEnumerable<ITagSpan<SmartTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            var tag = this.GetTag();
            if (tag != null)
                yield return tag;
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        private void OnTagsChanged()
        {

            // The whole buffer is reported because the old and new tag positions may be anywhere
            // in it.
            this.TagsChanged?.Invoke(
                this,
                new SnapshotSpanEventArgs(new SnapshotSpan(this.buffer.CurrentSnapshot, 0, this.buffer.CurrentSnapshot.Length)));
        }

        public void Dispose()
        {
          
            this.Dispose(true);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing; the handlers attached in the
        /// constructor are removed and the timer is disposed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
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

        public PsSmartTagger(
            [Required] ITextBuffer buffer,
            [Required] ITextView view,
            [Required] ICompositionService provider,
            [Required] ISmartTagBroker smartTagBroker)
        {
          
            // The timer is created before any subscription so an early event can restart it.
            this.quietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 0.5 ) );
            this.smartTagBroker = smartTagBroker;
            this.view = view;
            this.buffer = buffer;
            this.view.LayoutChanged += this.OnLayoutChanged;
            this.view.Caret.PositionChanged += this.OnCaretPositionChanged;
            this.buffer.ChangedLowPriority += this.OnBufferChanged;
            this.quietPeriodTimer.Tick += this.OnTick;
            // Runs last, so the imported services are available only once construction completes.
            AttributedModelServices.SatisfyImportsOnce( provider, this );
        }
    }
}

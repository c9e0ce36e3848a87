/*
 * Tracks the code element whose identifier the caret is on and offers one smart tag listing the
 * quick actions available for it. Caret moves, layout changes and buffer edits either restart a
 * half-second quiet-period timer or recompute right away. Each recompute asks the context factory
 * for the element under the caret and stores a tracking span over its identifier, plus its code
 * model and hierarchy, in the current* fields. When the element or its validity changes,
 * TagsChanged is raised over the whole buffer, and the editor's GetTags call then builds the quick
 * actions from that shared state. The last* fields keep the previous outcome so unchanged results
 * raise no event.
 */
#region Usings

#region

using System;
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Serialization;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View.QuickActions;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

#endregion

#endregion

namespace PostSharp.VisualStudio.View.SmartTags
{
    /// <summary>
    /// Tagger that yields at most one smart tag, anchored on the identifier of the current code
    /// element.
    /// </summary>
    [ThreadAffine]
    internal sealed class PsSmartTagger : ITagger<SmartTag>
    {
        /// <summary>
        /// Used only to check whether a smart tag is already active on the view before a new one is
        /// built.
        /// </summary>
        [Reference] private readonly ISmartTagBroker smartTagBroker;

        [Reference] [Required] private ITextBuffer buffer;
        /// <summary>
        /// Guards Dispose so events are unsubscribed and the timer disposed only once.
        /// </summary>
        private bool disposed;
        [Reference] private ITextView view;
        /// <summary>
        /// Set only by a successful UpdateCurrentCodeElement, together with currentFileCodeModel
        /// and currentHierarchy; all three feed quickActionContextEvaluator.
        /// </summary>
        [Reference] private CodeElement currentCodeElement;

        // The most recently used value of these two fields.
        [Reference] private CodeElement lastCodeElement;

        /// <summary>
        /// True only after the tracking span and all current* fields have been set; GetQuickActions
        /// and HasQuickAction refuse to work while it is false.
        /// </summary>
        private bool currentCodeElementValid;
        /// <summary>
        /// Covers the element's identifier; EdgeInclusive makes typing at either edge grow it. The
        /// caret handler uses it to skip recomputation, and GetTag uses it as the tag's span.
        /// </summary>
        [Reference] private ITrackingSpan currentTrackingSpan;
        /// <summary>
        /// Compared with currentCodeElementValid in UpdateCurrentCodeElement's finally block to
        /// decide whether tags changed.
        /// </summary>
        private bool lastCodeElementValid;
        /// <summary>
        /// Debounces recomputation: each Restart pushes the Tick back by another 0.5 seconds.
        /// </summary>
        [Reference] private readonly QuietPeriodTimer quietPeriodTimer;
        [Reference] private FileCodeModel currentFileCodeModel;
        [Reference] private IVsHierarchy currentHierarchy;

        /// <summary>
        /// The [Import] fields are null until SatisfyImportsOnce runs at the end of the
        /// constructor.
        /// </summary>
        [Reference] [Import] private DteQuickActionContextEvaluator quickActionContextEvaluator;

        /// <summary>
        /// Lazy, so the provider is only created the first time quick actions are requested.
        /// </summary>
        [Import]
        [Reference]
        private Lazy<QuickActionProvider> quickActionProvider;

        [Import]
        [Reference]
        private Lazy<IOptionsService> optionsService;

        [Import]
        [Reference]
        private DteQuickActionContextFactory contextFactory;

        #region Constructors

        /// <summary>
        /// Hooks view, caret, buffer and timer events, then satisfies MEF imports.
        /// </summary>
        protected PsSmartTagger([Required] ITextBuffer buffer, [Required] ITextView view,
                                [Required] System.ComponentModel.Composition.ICompositionService provider,
                                [Required] ISmartTagBroker smartTagBroker)
        {
            // The timer must exist before its Tick event is subscribed below.
            this.quietPeriodTimer = new QuietPeriodTimer(TimeSpan.FromSeconds(0.5));

            this.smartTagBroker = smartTagBroker;
            this.view = view;
            this.buffer = buffer;

            // Subscribe to events

            // Text change
            this.view.LayoutChanged += this.OnLayoutChanged;

            // Text navigation
            this.view.Caret.PositionChanged += this.OnCaretPositionChanged;

            // Actual text change
            this.buffer.ChangedLowPriority += this.OnBufferChanged;

            // Quiet period timer
            this.quietPeriodTimer.Tick += this.OnTick;


            // Fills the [Import] fields from the composition service; every later path through
            // UpdateCurrentCodeElement and GetTags depends on them.
            AttributedModelServices.SatisfyImportsOnce(provider, this);
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// A valid element is dropped at once and TagsChanged raised so the editor stops showing a
        /// tag built on the old text; otherwise recomputation waits for the quiet period.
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

        /// <summary>
        /// Runs a full recompute once no event has restarted the timer for 0.5 seconds.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            TraceUtility.TraceInformation("Smart tag: OnTick");
            this.UpdateCurrentCodeElement();
        }

        /// <summary>
        /// The fast path is taken only when the tracking span's buffer version equals the view's
        /// snapshot version, so the stored span still matches the visible text. For example, with
        /// an identifier span of 100 to 110, a caret at 105 returns at once, while a caret at 120
        /// recomputes immediately without waiting for the timer.
        /// </summary>
        private void OnCaretPositionChanged(object sender, CaretPositionChangedEventArgs e)
        {
            if (this.currentTrackingSpan != null && this.currentTrackingSpan.TextBuffer.CurrentSnapshot.Version.VersionNumber == this.view.TextSnapshot.Version.VersionNumber)
            {
                // If the new caret position is still within the current code element,
                // don't recompute anything.
                SnapshotSpan span = this.currentTrackingSpan.GetSpan(this.buffer.CurrentSnapshot);
                if (span.Contains(this.view.Caret.Position.BufferPosition))
                {
                    return;
                }
                else
                {
                    this.UpdateCurrentCodeElement();
                }
            }
            else
            {
                TraceUtility.TraceInformation("Smart tag: restart quiet period.");
                this.quietPeriodTimer.Restart();
            }
        }

        /// <summary>
        /// Layout changes, such as scrolling, only postpone the recompute.
        /// </summary>
        private void OnLayoutChanged(object sender, TextViewLayoutChangedEventArgs e)
        {
            this.quietPeriodTimer.Restart();
        }

        /// <summary>
        /// Public entry point; always disposes with disposing set to true.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Dispose().
        /// </summary>
        /// <param name="disposing">Indicates whether somebody explicitly called Dispose().
        /// If <c>false</c>, we are in the finalizer.</param>
        private void Dispose(bool disposing)
        {
            // Repeated calls do nothing.
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Unsubscribe from events.
                    this.view.LayoutChanged -= this.OnLayoutChanged;
                    this.view.Caret.PositionChanged -= this.OnCaretPositionChanged;
                    this.buffer.ChangedLowPriority -= this.OnBufferChanged;
                    this.quietPeriodTimer.Tick -= this.OnTick;

                    // Disposed after its Tick handler is detached, so no tick reaches a
                    // half-disposed tagger.
                    this.quietPeriodTimer.Dispose();

                    // Release managed references.
                    this.view = null;
                }

                // Set whether or not managed cleanup ran.
                this.disposed = true;
            }
        }

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// Reports the entire current snapshot as changed, because the old and new tag can lie
        /// anywhere in the buffer.
        /// </summary>
        private void OnTagsChanged()
        {
            EventHandler<SnapshotSpanEventArgs> handler = this.TagsChanged;
            if (handler != null)
            {
                handler(this,
                        new SnapshotSpanEventArgs(new SnapshotSpan(this.buffer.CurrentSnapshot, 0,
                                                                   this.buffer.CurrentSnapshot.Length)));
            }
        }

        #endregion

        /// <summary>
        /// Resets the state first, so every early return leaves the element invalid. The finally
        /// block runs on every exit and raises TagsChanged only when validity or element identity
        /// differs from the last outcome. For example, a tick that finds the same element again
        /// raises nothing.
        /// </summary>
        private void UpdateCurrentCodeElement(bool raiseTagsChanged = true)
        {
            TraceUtility.TraceInformation("AddAspectsSmartTagger.UpdateCurrentCodeElement");
            try
            {
                this.ResetCurrentCodeElement();

                if (!this.optionsService.Value.EditorOptions.ShowSmartTags)
                {
                    TraceUtility.TraceInformation("  feature disabled");
                    return;
                }

                // OnDocumentInfoResolved is passed so that a later Resolved event from a
                // DocumentInfoReference runs this update again.
                DteQuickActionContext context = this.contextFactory.Create(this.view,
                    this.buffer,
                    this.OnDocumentInfoResolved);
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

                ITextSnapshot snapshot = this.buffer.CurrentSnapshot;
                if (snapshot == null)
                {
                    TraceUtility.TraceInformation("  no snapshot");
                    return;
                }

                int lineStartPosition = snapshot.GetLineFromLineNumber(context.CodeElementIdentifierRange.Line - 1)
                                                .Start.Position;
                Span span = Span.FromBounds(
                    lineStartPosition + context.CodeElementIdentifierRange.StartColumn - 1,
                    lineStartPosition + context.CodeElementIdentifierRange.EndColumn - 1);

                // Throws when the computed bounds fall outside the snapshot; the element then
                // stays invalid.
                try
                {
                    this.currentTrackingSpan = snapshot.CreateTrackingSpan(span,
                                                                           SpanTrackingMode.EdgeInclusive,
                                                                           TrackingFidelityMode.UndoRedo);
                }
                catch (ArgumentOutOfRangeException)
                {
                    TraceUtility.TraceInformation("  cannot create tracking span");
                    return;
                }

                TraceUtility.TraceInformation("  success: we have a valid code element");

                // Update properties
                this.currentCodeElement = context.CodeElement;
                this.currentFileCodeModel = context.FileCodeModel;
                this.currentHierarchy = context.Hierarchy;
                // Only reached after the tracking span exists, so a true flag implies a non-null
                // span.
                this.currentCodeElementValid = true;
            }
            catch (TransientCodeModelException ex)
            {
                // Logs the inner exception when present; the state stays reset, so no tag is
                // offered.
                TraceUtility.TraceError(ex.InnerException != null ? ex.InnerException.ToString() : ex.ToString());
                // We can ignore it here. Code here is executed only in the case of an event handler.
                // Any other code paths should be also able to deal with TransientCodeModelException.
            }
            finally
            {
                // Compares by reference, so an equal but distinct CodeElement instance still
                // counts as a change.
                if (this.currentCodeElementValid != this.lastCodeElementValid
                    || !ReferenceEquals(this.currentCodeElement, this.lastCodeElement))
                {
                    if (raiseTagsChanged)
                    {
                        this.OnTagsChanged();
                    }
                }

                // Records this outcome for the next comparison.
                this.lastCodeElement = this.currentCodeElement;
                this.lastCodeElementValid = this.currentCodeElementValid;
            }
        }

        /// <summary>
        /// Returns null when the element is invalid or no context can be built; otherwise returns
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

            QuickActionContext context = await this.quickActionContextEvaluator.CreateContext(this.currentHierarchy,
                this.currentFileCodeModel, this.currentCodeElement, this.buffer, cancellationToken);

            if (context == null)
            {
                TraceUtility.TraceInformation("  cannot create context");
                return null;
            }

            return this.quickActionProvider.Value.GetActionInstancesViewModel(context, cancellationToken).ToList();
        }

        /// <summary>
        /// Same preconditions as GetQuickActions, but asks the provider only whether any action
        /// exists.
        /// </summary>
        private async Task<bool> HasQuickAction(CancellationToken cancellationToken)
        {
            TraceUtility.TraceInformation("QuickActionSource.HasQuickAction");
            if (!this.currentCodeElementValid)
            {
                TraceUtility.TraceInformation("  current code element is invalid");
                return false;
            }

            QuickActionContext context = await this.quickActionContextEvaluator.CreateContext(this.currentHierarchy,
                this.currentFileCodeModel, this.currentCodeElement, this.buffer, cancellationToken);

            if (context == null)
            {
                TraceUtility.TraceInformation("  cannot create context");
                return false;
            }

            return this.quickActionProvider.Value.HasQuickAction(context, cancellationToken);
        }

        /// <summary>
        /// Returns null while another smart tag is active on the view. Otherwise it blocks
        /// synchronously on GetQuickActions without cancellation and wraps each view model in a
        /// PsSmartTagAction inside a single action set.
        /// </summary>
        private ITagSpan<SmartTag> GetTag()
        {  
            if (this.smartTagBroker.IsSmartTagActive(this.view))
            {
                TraceUtility.TraceInformation("  code action is already active.");
                return null;
            }

            List<QuickActionInstanceViewModel> quickActions = this.GetQuickActions(CancellationToken.None).GetAwaiter().GetResult();

            if (quickActions == null || quickActions.Count == 0)
            {
                TraceUtility.TraceInformation("  no eligible quick action");
                return null;
            }

            // Add the action set to our collection.            
            SmartTagActionSet set = new SmartTagActionSet(
                quickActions.Select(x => new PsSmartTagAction(x)).Cast<ISmartTagAction>().ToList().AsReadOnly());

            // Create a SmartTag.
            List<SmartTagActionSet> actionSetCollection = new List<SmartTagActionSet> { set };
            // A non-empty list implies currentCodeElementValid, which implies currentTrackingSpan
            // is set; the span is mapped to the current snapshot.
            return new TagSpan<SmartTag>(this.currentTrackingSpan.GetSpan(this.buffer.CurrentSnapshot),
                                         new SmartTag(SmartTagType.Factoid, actionSetCollection.AsReadOnly()));
        }

        #region ITagger

        /// <summary>
        /// Ignores the requested spans and yields the single tag when there is one.
        /// </summary>
        public IEnumerable<ITagSpan<SmartTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            ITagSpan<SmartTag> tag = this.GetTag();
            if (tag != null)
                yield return tag;
        }

        #endregion

        /// <summary>
        /// Leaves currentFileCodeModel and currentHierarchy in place; they are only read while the
        /// valid flag is true.
        /// </summary>
        private void ResetCurrentCodeElement()
        {
            this.currentCodeElement = null;
            this.currentCodeElementValid = false;
            this.currentTrackingSpan = null;
        }

        /// <summary>
        /// Detaches itself, so each DocumentInfoReference triggers at most one extra update.
        /// </summary>
        private void OnDocumentInfoResolved(object sender, EventArgs e)
        {
            ((DocumentInfoReference)sender).Resolved -= OnDocumentInfoResolved;
            this.UpdateCurrentCodeElement();
        }
    }
}

/*
 * Offers one smart tag over the identifier of the code element at the caret, listing the quick
 * actions available for that element. Caret moves, layout changes and buffer edits either restart
 * a half-second quiet-period timer or recompute at once. Recomputing happens in
 * UpdateCurrentCodeElement, which asks the context factory for the element, builds a tracking span
 * over its identifier, and records the element, file code model and hierarchy. When the element or
 * its validity changes, TagsChanged is raised for the whole buffer, and the editor then calls
 * GetTags. GetTags evaluates the quick actions synchronously and wraps them in a single Factoid
 * smart tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using PostSharp.HQ;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Package.Commands;
using PostSharp.VisualStudio.Package.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.View;
using PostSharp.VisualStudio.View.QuickActions;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.Package.View.SmartTags
{
    [ThreadAffine]
    internal sealed class PsSmartTagger : ITagger<SmartTag>
    {
        [Reference] private readonly ISmartTagBroker smartTagBroker;
        [Reference, Required] private ITextBuffer buffer;
        private bool disposed;
        [Reference] private ITextView view;
        /// <summary>
        /// The last pair holds the state at the end of the previous update, so the finally block of
        /// UpdateCurrentCodeElement can tell whether the tag has to be refreshed.
        /// </summary>
        [Reference] private CodeElement currentCodeElement, lastCodeElement;
        /// <summary>
        /// True only after an element and its tracking span were both recorded;
        /// ResetCurrentCodeElement clears it.
        /// </summary>
        private bool currentCodeElementValid;
        /// <summary>
        /// Covers the element's identifier. The caret handler uses it to detect leaving the
        /// element, and GetTag uses it to place the tag.
        /// </summary>
        [Reference] private ITrackingSpan currentTrackingSpan;
        private bool lastCodeElementValid;
        /// <summary>
        /// Built with a half-second period; the event handlers restart it, and its Tick runs
        /// OnTick.
        /// </summary>
        [Reference] private readonly QuietPeriodTimer quietPeriodTimer;
        [Reference] private FileCodeModel currentFileCodeModel;
        [Reference] private IVsHierarchy currentHierarchy;

        /// <summary>
        /// The imports below stay null until SatisfyImportsOnce runs at the end of the constructor.
        /// </summary>
        [Import, Reference]
        private DteQuickActionContextEvaluator quickActionContextEvaluator;

        [Import, Reference] private Lazy<QuickActionProvider> quickActionProvider;
        [Import, Reference] private Lazy<IOptionsService> optionsService;
        [Import, Reference] private DteQuickActionContextFactory contextFactory;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        /// <summary>
        /// The handlers are subscribed before the imports are satisfied, so the MEF services are
        /// filled in last.
        /// </summary>
        protected PsSmartTagger( [Required] ITextBuffer buffer, [Required] ITextView view, [Required] ICompositionService provider, [Required] ISmartTagBroker smartTagBroker )
        {
            this.quietPeriodTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 0.5 ) );
            this.smartTagBroker = smartTagBroker;
            this.view = view;
            this.buffer = buffer;
            this.view.LayoutChanged += this.OnLayoutChanged;
            this.view.Caret.PositionChanged += this.OnCaretPositionChanged;
            this.buffer.ChangedLowPriority += this.OnBufferChanged;
            this.quietPeriodTimer.Tick += this.OnTick;

            AttributedModelServices.SatisfyImportsOnce( provider, this );
        }

        /// <summary>
        /// With a valid element, an edit invalidates it at once and raises TagsChanged so the stale
        /// tag is dropped; the last* fields are left unchanged. Without one, the quiet period
        /// simply starts over.
        /// </summary>
        void OnBufferChanged( object sender, TextContentChangedEventArgs e )
        {
            try
            {
                if ( this.currentCodeElementValid )
                {
                    this.ResetCurrentCodeElement();
                    this.OnTagsChanged();
                }
                else
                {
                    this.quietPeriodTimer.Restart();
                }
            }
            catch ( Exception x )
            {
                // Handle decides whether to rethrow; when it returns false the exception is
                // swallowed and event dispatch goes on.
                if ( ExceptionHandler.Handle( x, ExceptionHandlerOptions.Default ) )
                {
                    throw;
                }
            }
        }

        [Dispatched]
        private void OnTick( object sender, EventArgs e )
        {
            try
            {
                TraceUtility.TraceInformation( "Smart tag: OnTick" );
                this.UpdateCurrentCodeElement();
            }
            catch ( Exception x )
            {
                if ( ExceptionHandler.Handle( x, ExceptionHandlerOptions.Default ) )
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The tracking span is trusted only when its buffer's version equals the view snapshot's
        /// version. A caret still inside the span, such as one moving within "Foo", costs nothing;
        /// leaving it recomputes at once. With no span or with mismatched versions, the timer is
        /// restarted instead.
        /// </summary>
        void OnCaretPositionChanged( object sender, CaretPositionChangedEventArgs e )
        {
            try
            {
                if ( this.currentTrackingSpan != null &&
                     this.currentTrackingSpan.TextBuffer.CurrentSnapshot.Version.VersionNumber ==
                     this.view.TextSnapshot.Version.VersionNumber )
                {
                    var span = this.currentTrackingSpan.GetSpan( buffer.CurrentSnapshot );
                    if ( !span.Contains( view.Caret.Position.BufferPosition ) )
                    {
                        this.UpdateCurrentCodeElement();
                    }
                }
                else
                {
                    TraceUtility.TraceInformation( "Smart tag: restart quiet period." );
                    this.quietPeriodTimer.Restart();
                }
            }
            catch ( Exception x )
            {
                if ( ExceptionHandler.Handle( x, ExceptionHandlerOptions.Default ) )
                {
                    throw;
                }
            }
        }

        void OnLayoutChanged( object sender, TextViewLayoutChangedEventArgs e )
        {
            try
            {
                this.quietPeriodTimer.Restart();
            }
            catch ( Exception x )
            {
                if ( ExceptionHandler.Handle( x, ExceptionHandlerOptions.Default ) )
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Reset comes first, so every early return leaves the element invalid. The finally block
        /// then compares against the last state and raises TagsChanged only on a change, including
        /// valid-to-invalid transitions such as smart tags being switched off.
        /// </summary>
        [Dispatched]
        private void UpdateCurrentCodeElement( bool raiseTagsChanged = true )
        {
            TraceUtility.TraceInformation( "AddAspectsSmartTagger.UpdateCurrentCodeElement" );
            try
            {
                this.ResetCurrentCodeElement();
                if ( !this.optionsService.Value.EditorOptions.ShowSmartTags )
                {
                    TraceUtility.TraceInformation( "  feature disabled" );
                    return;
                }

            // Get context.
            DteQuickActionContext context = this.contextFactory.Create( this.view, this.buffer,
                                                                        this.OnDocumentInfoResolved );
            // The factory also receives OnDocumentInfoResolved, which reruns this method when
            // invoked with a DocumentInfoReference sender.
            if ( context == null )
            {
                TraceUtility.TraceInformation( "  no context available" );
                return;
            }

            if ( context.CodeElementIdentifierRange == null)
            {
                TraceUtility.TraceInformation( "  no context.CodeElementIdentifierRange" );
                return;
            }

            // Create the tracking span.
            var snapshot = this.buffer.CurrentSnapshot;
            if ( snapshot == null )
            {
                TraceUtility.TraceInformation( "  no snapshot" );
                return;
            }

            var lineStartPosition = snapshot.GetLineFromLineNumber( context.CodeElementIdentifierRange.Line - 1 ).Start.Position;
            var span = Span.FromBounds( lineStartPosition + context.CodeElementIdentifierRange.StartColumn - 1,
                lineStartPosition + context.CodeElementIdentifierRange.EndColumn - 1 );

            // CreateTrackingSpan throws when the span falls outside the snapshot; the element then
            // stays invalid and no tag is shown.
            try
            {
                // EdgeInclusive lets text typed at either edge extend the span, and UndoRedo
                // fidelity lets it return to its earlier position after undo.
                this.currentTrackingSpan = snapshot.CreateTrackingSpan( span, SpanTrackingMode.EdgeInclusive,
                    TrackingFidelityMode.UndoRedo );
            }
            catch ( ArgumentOutOfRangeException )
            {
                TraceUtility.TraceInformation( "  cannot create tracking span" );
                return;
            }

            TraceUtility.TraceInformation( "  success: we have a valid code element" );
            this.currentCodeElement = context.CodeElement;
            this.currentFileCodeModel = context.FileCodeModel;
            this.currentHierarchy = context.Hierarchy;
            this.currentCodeElementValid = true;
            }
            catch ( TransientCodeModelException x )
            {
                TraceUtility.TraceError( x.InnerException != null ? x.InnerException.ToString() : x.ToString() );
            }
            finally
            {
                // Elements are compared by reference, so the same element obtained through a
                // different object counts as a change.
                if ( this.currentCodeElementValid != this.lastCodeElementValid ||
                     this.currentCodeElement != this.lastCodeElement )
                {
                    if ( raiseTagsChanged )
                    {
                        this.OnTagsChanged();
                    }
                }

                this.lastCodeElement = this.currentCodeElement;
                this.lastCodeElementValid = this.currentCodeElementValid;
            }
        }

        /// <summary>
        /// Rebuilds a QuickActionContext from the stored hierarchy, file code model, element and
        /// buffer. Returns null when no element is valid or no context can be built; otherwise
        /// returns the provider's actions as a list.
        /// </summary>
        private async Task<List<QuickActionInstanceViewModel>> GetQuickActions( CancellationToken cancellationToken )
        {
            TraceUtility.TraceInformation( "QuickActionSource.GetQuickActions" );
            if ( !this.currentCodeElementValid )
            {
                TraceUtility.TraceInformation( "  current code element is invalid" );
                return null;
            }

            QuickActionContext context = await this.quickActionContextEvaluator.CreateContext(
                this.currentHierarchy,
                this.currentFileCodeModel,
                this.currentCodeElement,
                this.buffer,
                cancellationToken );

            if ( context == null )
            {
                TraceUtility.TraceInformation( "  cannot create context" );
                return null;
            }

            var list = this.quickActionProvider.Value.GetActionInstancesViewModel( context, cancellationToken ).ToList();
            return list;
        }

        /// <summary>
        /// Follows the same context path as GetQuickActions but returns only whether the provider
        /// reports any action, false on an invalid element or missing context.
        /// </summary>
        private async Task<bool> HasQuickAction( CancellationToken cancellationToken )
        {
            TraceUtility.TraceInformation( "QuickActionSource.HasQuickAction" );
            if ( !this.currentCodeElementValid )
            {
                TraceUtility.TraceInformation( "  current code element is invalid" );
                return false;
            }

            QuickActionContext context = await this.quickActionContextEvaluator.CreateContext(
                this.currentHierarchy,
                this.currentFileCodeModel,
                this.currentCodeElement,
                this.buffer,
                cancellationToken );

            if ( context == null )
            {
                TraceUtility.TraceInformation( "  cannot create context" );
                return false;
            }

            return this.quickActionProvider.Value.HasQuickAction(context, cancellationToken );
        }

        /// <summary>
        /// No tag is produced while a smart tag is already active in the view. The quick actions
        /// are awaited synchronously with no cancellation. Because a non-null result implies a
        /// valid element, the tracking span is set whenever the tag is built.
        /// </summary>
        private ITagSpan<SmartTag> GetTag()
        {
            if ( this.smartTagBroker.IsSmartTagActive( this.view ) )
            {
                TraceUtility.TraceInformation( "  code action is already active." );
                return null;
            }

            var actions = this.GetQuickActions( CancellationToken.None ).GetAwaiter().GetResult();
            if ( actions == null || actions.Count == 0 )
            {
                TraceUtility.TraceInformation( "  no eligible quick action" );
                return null;
            }

            // Each action is wrapped in a PsSmartTagAction, and all of them go into a single
            // action set.
            var list = actions.Select( x => new PsSmartTagAction( x )).Cast<ISmartTagAction>().ToList();
            var set = new SmartTagActionSet( list.AsReadOnly() );
            var setList = new List<SmartTagActionSet>() { set };

            return new TagSpan<SmartTag>( this.currentTrackingSpan.GetSpan( this.buffer.CurrentSnapshot ),
                new SmartTag( SmartTagType.Factoid, setList.AsReadOnly() ) );
        }

        /// <summary>
        /// The last* fields are left untouched, so the next comparison in UpdateCurrentCodeElement
        /// sees the change.
        /// </summary>
        private void ResetCurrentCodeElement()
        {
            this.currentCodeElement = null;
            this.currentCodeElementValid = false;
            this.currentTrackingSpan = null;
        }

        /// <summary>
        /// The handler unsubscribes itself before updating, so each resolution triggers one update;
        /// a sender of another type fails the cast and goes to ExceptionHandler.
        /// </summary>
        void OnDocumentInfoResolved(object sender, EventArgs e)
        {
            try
            {
                var documentInfo = (DocumentInfoReference) sender;
                documentInfo.Resolved -= this.OnDocumentInfoResolved;
                this.UpdateCurrentCodeElement( true );
            }
            catch ( Exception x )
            {
                if ( ExceptionHandler.Handle( x, ExceptionHandlerOptions.Default ) )
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// The requested spans are ignored and at most one tag is yielded. As an iterator, it calls
        /// GetTag only when enumerated.
        /// </summary>
        public IEnumerable<ITagSpan<SmartTag>> GetTags( NormalizedSnapshotSpanCollection spans )
        {
            var tag = this.GetTag();
            if ( tag != null )
            {
                yield return tag;
            }
        }

        public void Dispose()
        {
            this.Dispose( true );
        }

        /// <summary>
        /// The disposed flag turns repeat calls into no-ops. Unhooking from the view and buffer
        /// stops all handlers, and the timer is disposed so OnTick no longer fires; the buffer
        /// reference is kept.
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

        /// <summary>
        /// The delegate is copied to a local so it cannot become null between the check and the
        /// call. The event covers 0 to Length of the current snapshot, so the editor re-queries
        /// GetTags for the whole buffer.
        /// </summary>
        private void OnTagsChanged()
        {
            var handler = this.TagsChanged;
            if ( handler != null )
            {
                handler( this, new SnapshotSpanEventArgs( new SnapshotSpan( this.buffer.CurrentSnapshot, 0,
                    this.buffer.CurrentSnapshot.Length ) ) );
            }
        }
    }
}

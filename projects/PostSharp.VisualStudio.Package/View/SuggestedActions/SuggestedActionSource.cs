using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;

namespace PostSharp.VisualStudio.View.SuggestedActions
{
    /// <summary>
    /// The light bulb's source of a text view, which the source provider creates (<c>new SuggestedActionSource(textBuffer,
    /// textView)</c>). In no copy of 034's View layer: its older snapshot (<c>Package/View/SuggestedActions</c>) holds the
    /// whole source on an older quick-action API; in the newer layer the work moved into
    /// <see cref="SuggestedActionSourceActor"/>, whose members are those of the editor's contract. This is the editor's
    /// face of the actor; its telemetry answer is the older snapshot's.
    /// </summary>
    internal sealed class SuggestedActionSource : ISuggestedActionsSource
    {
        private readonly SuggestedActionSourceActor actor;

        public SuggestedActionSource( ITextBuffer textBuffer, ITextView textView )
        {
            this.actor = new SuggestedActionSourceActor( textBuffer, textView );
            this.actor.SuggestedActionsChanged += ( sender, args ) => this.SuggestedActionsChanged?.Invoke( this, args );
        }

        public event EventHandler<EventArgs> SuggestedActionsChanged;

        public IEnumerable<SuggestedActionSet> GetSuggestedActions( ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range,
                                                                    CancellationToken cancellationToken )
            => this.actor.GetSuggestedActions( requestedActionCategories, range, cancellationToken );

        public Task<bool> HasSuggestedActionsAsync( ISuggestedActionCategorySet requestedActionCategories, SnapshotSpan range,
                                                    CancellationToken cancellationToken )
            => this.actor.HasSuggestedActionsAsync( requestedActionCategories, range, cancellationToken );

        public bool TryGetTelemetryId( out Guid telemetryId )
        {
            telemetryId = Guid.Empty;
            return false;
        }

        public void Dispose() => this.actor.Dispose();
    }
}

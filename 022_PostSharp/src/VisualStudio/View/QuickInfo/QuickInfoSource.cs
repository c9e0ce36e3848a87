/*
 * Adapts the asynchronous tooltip lookup to the synchronous IQuickInfoSource callback, which has
 * to fill its output before it returns.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Diagnostics;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.QuickInfo;
using PostSharp.VisualStudio.View.Colorizing;
using PostSharp.VisualStudio.View.Markers;
using PostSharp.VisualStudio.View.QuickInfo;
using System.Collections.Generic;
using System.Threading;


namespace PostSharp.VisualStudio.View.QuickInfo
{
    [SafeAsyncInitializedObject]
    [Immutable]
    class QuickInfoSource : BaseQuickInfoSource, IQuickInfoSource
    {
        public void AugmentQuickInfoSession( IQuickInfoSession session, IList<object> quickInfoContent, out ITrackingSpan applicableToSpan )
        {
            // The token lets a lookup that did not finish synchronously be cancelled right away.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            var task
                = this.GetQuickInfoItemAsync(session.TextView, session.GetTriggerPoint(session.TextView.TextSnapshot),
                    session.Dismiss, cancellationTokenSource.Token);

            // The callback cannot await, so it uses a result only if the ValueTask already
            // completed synchronously.
            if (task.IsCompleted)
            {
                // Null content covers every early exit of the base lookup, so this session shows
                // nothing.
                if (task.Result.content == null)
                {
                    applicableToSpan = null; 
                }
                else
                {
                    applicableToSpan = task.Result.span;
                    quickInfoContent.Add( task.Result.content );
                }
            }
            else
            {
                // The pending lookup is cancelled and its result dropped, so this session shows no
                // tooltip.
                cancellationTokenSource.Cancel();
                applicableToSpan = null;
            }
        }
    }
}

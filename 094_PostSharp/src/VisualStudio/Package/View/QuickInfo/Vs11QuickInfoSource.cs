/*
 * Supplies editor quick info content, exported through MEF. Because mouse tracking is always
 * required here, each incoming session is dismissed and replaced by a new one at the same point,
 * built through the imported broker. The new session copies the old content and carries a
 * QuickInfoTracker that is disposed when that session is dismissed.
 */
using System;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.QuickInfo;

namespace PostSharp.VisualStudio.Package.View.QuickInfo
{
    [Export(typeof(IQuickInfoSource))]
    [ThreadAffine]
    internal class Vs11QuickInfoSource : QuickInfoSource
    {
        [System.ComponentModel.Composition.Import]
        [Reference]
        private IQuickInfoBroker quickInfoBroker;

        protected override StackPanel CreateStackPanel()
        {
            return new StackPanel();
        }

        protected override void EnableMouseTracking(IQuickInfoSession session, Microsoft.VisualStudio.Text.ITrackingSpan applicableToSpan, Microsoft.VisualStudio.Text.SnapshotPoint point)
        {
            // The original session is closed before its replacement is opened at the same
            // position.
            session.Dismiss();

            // Positive tracking mode lets the point move forward with text inserted at it; the
            // final false turns off the broker's own mouse tracking.
            var newSession = this.quickInfoBroker.CreateQuickInfoSession(session.TextView, session.TextView.TextSnapshot.CreateTrackingPoint(point.Position, Microsoft.VisualStudio.Text.PointTrackingMode.Positive), false);

            newSession.QuickInfoContent.AddRange(session.QuickInfoContent);
            // The tracker is stored in the session's property bag under its type, so
            // OnSessionDismissed can find and dispose it.
            newSession.Properties.AddProperty(typeof(QuickInfoTracker), new QuickInfoTracker(newSession));

            newSession.Dismissed += OnSessionDismissed;

            newSession.Start();
        }

        private static void OnSessionDismissed(object sender, EventArgs e)
        {
            var session = (IQuickInfoSession)sender;

            QuickInfoTracker tracker;
            // Sessions that carry no tracker are ignored.
            if (session.Properties.TryGetProperty(typeof(QuickInfoTracker), out tracker))
            {
                tracker.Dispose();
            }
        }

        protected override bool RequiresMouseTracking
        {
            get { return true; }
        }
    }
}

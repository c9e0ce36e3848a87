/*
 * Supplies a quick-info source whose popup follows the mouse. When tracking is requested, the
 * current session is dismissed and replaced by a new one at the same point, which carries over the
 * old content and holds a QuickInfoTracker in its properties. When that new session is dismissed,
 * the tracker is looked up by its type key and disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows.Controls;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    [Export(typeof(IQuickInfoSource))]
    [ThreadAffine]
    internal class Vs11QuickInfoSource : QuickInfoSource
    {
        [Import]
        [Reference]
        private IQuickInfoBroker quickInfoBroker;

        protected override StackPanel CreateStackPanel()
        {
            return new StackPanel();
        }

        protected override void EnableMouseTracking(IQuickInfoSession session, ITrackingSpan applicableToSpan, SnapshotPoint point)
        {
            // Dismiss previous quick-info.
            session.Dismiss();

            // Create new quick-info at the same point.
            var newSession = quickInfoBroker.CreateQuickInfoSession(session.TextView, session.TextView.TextSnapshot.CreateTrackingPoint(point.Position, PointTrackingMode.Positive), false);
            
            // Copy the last quick-info to avoid flickering.
            newSession.QuickInfoContent.AddRange(session.QuickInfoContent);

            // Attach code to track mouse.
            newSession.Properties.AddProperty(typeof(QuickInfoTracker), new QuickInfoTracker(newSession));
            // Subscribing before Start ensures the tracker is disposed whenever this session
            // closes, so it does not outlive the session.
            newSession.Dismissed += OnSessionDismissed;
            newSession.Start();
        }

        private static void OnSessionDismissed(object sender, EventArgs e)
        {
            QuickInfoTracker tracker;
            // Sessions that were not created by EnableMouseTracking have no tracker property and
            // are ignored.
            if (((IQuickInfoSession)sender).Properties.TryGetProperty(typeof (QuickInfoTracker), out tracker))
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

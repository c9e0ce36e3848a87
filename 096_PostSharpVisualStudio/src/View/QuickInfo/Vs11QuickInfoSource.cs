/*
 * Supplies QuickInfo content that follows the mouse. When tracking is needed, the broker's session
 * is replaced by a new session that carries the same content and a tracker. The tracker is stored
 * in the session's property bag and disposed when that session is dismissed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    [Export( typeof(IQuickInfoSource) )]
    [ThreadAffine]
    class Vs11QuickInfoSource : QuickInfoSource
    {
        [Reference]
        [Import]
        private IQuickInfoBroker quickInfoBroker;

        protected override StackPanel CreateStackPanel()
        {
            return new StackPanel();
        }

        /// <summary>
        /// The original session must be dismissed before the replacement is created, or two
        /// QuickInfo popups would compete for the same point.
        /// </summary>
        protected override void EnableMouseTracking( IQuickInfoSession session, ITrackingSpan applicableToSpan, SnapshotPoint point )
        {
            // Dismissing and showing again the QuickInfo session is justified here because we take a different path of sole responsibility.
            // In other words, the rest of the code may continue to discharge QuickInfo requests for other things we don't handle.
            session.Dismiss();

            // Passing false keeps the new session from opening its popup at once, so it can be
            // filled and wired up before the Start call shows it.
            var newSession = this.quickInfoBroker.CreateQuickInfoSession( session.TextView,
                                                                          session.TextView.TextSnapshot.CreateTrackingPoint(
                                                                              point.Position, PointTrackingMode.Positive ), false );

            // The content already gathered for the original session is copied over, so the
            // replacement shows the same items.
            newSession.QuickInfoContent.AddRange( session.QuickInfoContent );
            // The tracker is keyed by its own type, which is how the dismissal handler finds it
            // again later.
            newSession.Properties.AddProperty( typeof(QuickInfoTracker), new QuickInfoTracker( newSession ) );
            newSession.Dismissed += OnSessionDismissed;
            newSession.Start();
        }

        /// <summary>
        /// The handler is static and gets the tracker from the session's properties rather than a
        /// field, so one source can serve many sessions.
        /// </summary>
        private static void OnSessionDismissed( object sender, EventArgs e )
        {
            QuickInfoTracker tracker;

            // Sessions without a tracker are skipped.
            if ( ( (IQuickInfoSession) sender ).Properties.TryGetProperty( typeof(QuickInfoTracker), out tracker ) )
            {
                tracker.Dispose();
            }
        }

        /// <summary>
        /// Returning true makes the base class route its sessions through EnableMouseTracking.
        /// </summary>
        protected override bool RequiresMouseTracking
        {
            get
            {
                return true;
            }
        }
    }
}

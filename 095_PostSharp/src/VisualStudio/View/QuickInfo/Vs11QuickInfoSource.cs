/*
 * Supplies quick info content and always asks for mouse tracking. Tracking is set up by dismissing
 * the current quick info session and starting a replacement session at the same point, created
 * without the broker's own mouse tracking and holding the copied content. A QuickInfoTracker is
 * stored in the replacement session's property bag, keyed by its own type, so the static dismissal
 * handler can find it and dispose it when that session closes.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Immutable;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using PostSharp.VisualStudio.Packaging;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Shell.Flavor;
using EnvDTE;
using EnvDTE80;
using System.Windows.Controls;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.VisualStudio.Text.Formatting;

namespace PostSharp.VisualStudio.View.QuickInfo
{
    [Export(typeof(IQuickInfoSource))]
    [ThreadAffine]
    internal class Vs11QuickInfoSource : QuickInfoSource
    {
        [Import, Reference]
        private IQuickInfoBroker quickInfoBroker;

        protected override StackPanel CreateStackPanel()
        {
            return new StackPanel();
        }

        protected override void EnableMouseTracking( IQuickInfoSession session, ITrackingSpan applicableToSpan,
                                                     SnapshotPoint point )
        {
            session.Dismiss();
            // Positive tracking mode makes the trigger point move forward when text is inserted
            // exactly at it; the final false argument turns off the broker's mouse tracking for
            // this session.
            IQuickInfoSession subSession =
                this.quickInfoBroker.CreateQuickInfoSession(
                                            session.TextView,
                                            session.TextView.TextSnapshot.CreateTrackingPoint(
                                                point.Position,
                                                PointTrackingMode.Positive ),
                                            false );
            // The cast requires the original content to be a BulkObservableCollection<object>; any
            // other collection type throws InvalidCastException here.
            subSession.QuickInfoContent.AddRange( (BulkObservableCollection<object>) session.QuickInfoContent );
            subSession.Properties.AddProperty( typeof(QuickInfoTracker), new QuickInfoTracker( subSession ) );
            // The handler is the only place the tracker is disposed, so it must be attached before
            // Start.
            subSession.Dismissed += OnSessionDismissed;
            subSession.Start();
        }

        private static void OnSessionDismissed( object sender, EventArgs e )
        {
            QuickInfoTracker tracker;
            // Sessions without a stored tracker are ignored.
            if ( ((IQuickInfoSession) sender).Properties.TryGetProperty( typeof(QuickInfoTracker), out tracker ) )
                tracker.Dispose();
        }

        protected override bool RequiresMouseTracking => true;
    }
}

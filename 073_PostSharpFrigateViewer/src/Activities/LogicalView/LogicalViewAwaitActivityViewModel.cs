/*
 * Shows an await entry in the logical view, with its text and timing taken from the parent
 * boundary activity. It has no outcome and is drawn in gray. The execution time is the gap between
 * that boundary and the boundary after it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Viewer.Controls;

namespace PostSharp.Frigate.Viewer.Activities.LogicalView
{
    class LogicalViewAwaitActivityViewModel : ActivityViewModel
    {
        public LogicalViewAwaitActivityViewModel( ActivityListViewModel parentList, ref ActivityNode node ) 
            : base( parentList, ref node )
        {
            // Gray marks await entries apart from ordinary activities.
            this.Color = Brushes.Gray;
        }

        public override TextBlock Outcome
        {
            get { return null; }
        }


        public override bool HasOutcome
        {
            get { return false; }
        }

        public override unsafe TextBlock Description
        {
            get
            {
                // The parent record is the boundary whose wait-dependency extension describes what
                // is awaited.
                ActivityAddress boundary = (ActivityAddress) this.Node.Page.GetRecordAddress<ActivityRecord>( this.Node.Activity->Parent );
                return this.FormatWaitDependency( boundary.WaitDependencyExtension );
            }
        }

        public override unsafe Single? ExecutionTime
        {
            get
            {
                // Duration is measured from this boundary to its next sibling; boundary at 10 ms
                // and next at 25 ms gives 15.
                ActivityAddress boundary = (ActivityAddress) this.Node.Page.GetRecordAddress<ActivityRecord>(this.Node.Activity->Parent);
                ActivityAddress nextBoundary = (ActivityAddress) boundary.Page.GetRecordAddress<ActivityRecord>(boundary.Activity->NextSibling);
                // With no next boundary, the wait has no end, so no time is shown.
                if (nextBoundary.IsNull)
                    return null;

                return (Single)(nextBoundary.Activity->Time - boundary.Activity->Time).TotalMilliseconds;
            }
        }
    }
}

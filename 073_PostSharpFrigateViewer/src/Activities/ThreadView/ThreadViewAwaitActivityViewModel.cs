/*
 * A thread-view row for an Await activity. It reads the activity's parent record to show what was
 * awaited as the description. When that parent has a next sibling, it builds an outcome linking to
 * the thread where execution continues. Both text blocks are built once, from the constructor; the
 * flag makes later Initialize calls from the overridden getters return at once. Either block may
 * be null. Execution time is always null, so this row shows no duration.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;

namespace PostSharp.Frigate.Viewer.Activities.ThreadView
{
    internal class ThreadViewAwaitActivityViewModel : ActivityViewModel
    {
        private bool initalized;
        private TextBlock outcome;

        private TextBlock description;

        public ThreadViewAwaitActivityViewModel( ActivityListViewModel parentList, ref ActivityNode node ) : base( parentList, ref node )
        {
           this.Initialize();
        }

        private unsafe void Initialize()
        {
            if ( this.initalized )
            {
                return;
            }

            this.initalized = true;

            // For thread view, the Await line actually represent the task awaited by the thread
            var thread = (ActivityAddress) this.Node.Page.GetRecordAddress<ActivityRecord>( this.Node.Activity->Parent );

            // The description shows what the task awaited.
            this.description = thread.WaitDependencyExtension is { } awaitDependency
                ? FormatWaitDependency( awaitDependency )
                : null;

            // This block is kept only when a next sibling exists; otherwise Outcome stays null.
            var outcome = this.CreateTextBlock();


            // The outcome shows on which thread the execution continues.

            var parentSibling = (ActivityAddress) thread.Page.GetRecordAddress<ActivityRecord>( thread.Activity->NextSibling );

            if ( !parentSibling.IsNull )
            { 
                outcome.Inlines.Add("Continuing on ");
                var hyperlink = new Hyperlink( new Run( $"thread {parentSibling.GetThreadId()}" ) );
                // Clicking opens a thread view on the sibling's thread, positioned at the
                // sibling's first child.
                hyperlink.Click += ( sender, args ) => this.ParentList.TabFactory.OpenThreadView( parentSibling.GetThread(), (ActivityAddress) parentSibling.Page.GetRecordAddress<ActivityRecord>(parentSibling.Activity->FirstChild) );
                outcome.Inlines.Add( hyperlink );
                outcome.Inlines.Add( "." );

                this.outcome = outcome;
            }
        }

        public override TextBlock Outcome
        {
            get
            {
                this.Initialize();
                return this.outcome;
            }
        }

        public override TextBlock Description
        {
            get
            {
                this.Initialize();
                return this.description;
            }
        }

        public override float? ExecutionTime => null;
    }
}

/*
 * Identifies a navigation view rooted at one ActivityModel: it builds a
 * LogicalActivityListViewModel for itself and matches another LogicalViewId whose root activity
 * compares equal under ==.
 */
using PostSharp.Aspects;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.Viewer.Activities;
using PostSharp.Frigate.Viewer.Activities.LogicalView;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Frigate.Viewer.Navigation
{
    [Immutable]
    public partial class LogicalViewId : IViewId
    {
        public ActivityModel RootActivity { get; }

        protected LogicalViewId( ActivityModel rootActivity, ConstructorDepth __depth )
        {
            this.RootActivity = rootActivity;

            if ( __depth.IsZero )
                this.OnInstanceConstructed();
            
            
        }
        public ActivityListViewModel CreateViewModel(INavigationController navigationController) 
            => new LogicalActivityListViewModel( this, navigationController );
 
        /// <summary>
        /// A null or differently typed other fails the pattern test and yields false; roots are
        /// compared with ==, whereas IndexViewId calls Equals on its model.
        /// </summary>
        public bool Equals( IViewId other ) => other is LogicalViewId logicalViewId && this.RootActivity == logicalViewId.RootActivity;
    }
}

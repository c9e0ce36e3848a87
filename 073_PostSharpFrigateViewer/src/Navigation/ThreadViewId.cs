/*
 * Identifies a view of one thread's activities. Equality depends only on the thread, and the view
 * model it builds is a thread activity list bound to this identifier.
 */
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.Viewer.Activities;
using PostSharp.Frigate.Viewer.Activities.ThreadView;
using PostSharp.Patterns.Threading;

namespace PostSharp.Frigate.Viewer.Navigation
{
    [Immutable]
    public class ThreadViewId : IViewId
    {
        public ThreadModel Thread { get; }

        public ThreadViewId( ThreadModel thread )
        {
            this.Thread = thread;
        }

        public ActivityListViewModel CreateViewModel( INavigationController navigationController )
        {
            return new ThreadActivityListViewModel( this, navigationController );
        }

        public bool Equals( IViewId other )
        {
            // Null, or any other kind of view identifier, never equals a thread view.
            if ( other is ThreadViewId thread )
            {
                return this.Thread.Equals( thread.Thread );
            }
            else
            {
                return false;
            }
        }
    }
}

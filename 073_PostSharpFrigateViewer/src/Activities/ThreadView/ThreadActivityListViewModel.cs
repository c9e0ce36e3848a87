/*
 * Shows the activities of one thread, taken from the view id, through a
 * ThreadActivityVirtualEnumerator over that thread. The caption is "Thread" followed by the
 * managed thread id. The description is the thread's name, and falls back to the caption only when
 * the name's ToString returns null.
 */
using PostSharp.Frigate.Enumerators;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Activities.ThreadView
{
    internal class ThreadActivityListViewModel : ActivityListViewModel
    {
        private readonly ThreadModel thread;

        public ThreadActivityListViewModel( ThreadViewId viewId, INavigationController navigationController )
            : base( navigationController )
        {
            this.thread = viewId.Thread;

            this.Initialize();
            this.Caption = $"Thread {this.thread.ManagedThreadId}";
            this.Description = this.thread.Name.ToString() ?? this.Caption;
        }


        protected override ActivityVirtualEnumerator CreateEnumerator()
        {
            return new ThreadActivityVirtualEnumerator( this, this.thread );
        }
    }
}

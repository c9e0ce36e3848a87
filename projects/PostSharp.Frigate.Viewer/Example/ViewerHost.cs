using System;
using System.Linq;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.Viewer.Activities;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Example
{
    /// <summary>
    /// The host window's part, without the window: opens a log file, gives its threads and indexes to the lists,
    /// and opens the activity list of each navigation state, as the window's document tabs would.
    /// </summary>
    public sealed class ViewerHost : IDisposable
    {
        private readonly LogFile logFile;

        public ViewerHost( string path )
        {
            this.logFile = FileFormat.Access.LogFile.OpenReadOnly( path );
            this.NavigationController = new NavigationController();
            this.NavigationController.CurrentStateChanged += this.OnCurrentStateChanged;
            this.LogFile = new LogFileViewModel( this.logFile, this.NavigationController );
        }

        public LogFileViewModel LogFile { get; }

        public NavigationController NavigationController { get; }

        /// <summary>
        /// The activity list of the current navigation state (the document the window shows).
        /// </summary>
        public ActivityListViewModel ActivityList { get; private set; }

        /// <summary>
        /// The row of the activity the current state points to, or -1.
        /// </summary>
        public int SelectedIndex { get; private set; } = -1;

        /// <summary>
        /// Opens the thread view of a thread of the thread list (what a double click on the list does).
        /// </summary>
        public ActivityListViewModel OpenThread( int managedThreadId )
        {
            var thread = this.LogFile.Threads.First( t => t.ManagedThreadId == managedThreadId );
            this.NavigationController.CurrentState = NavigationState.CreateThreadView( thread.Thread );
            return this.ActivityList;
        }

        private void OnCurrentStateChanged( NavigationState state )
        {
            if ( state == null )
            {
                this.ActivityList = null;
                this.SelectedIndex = -1;
                return;
            }

            this.ActivityList = state.ViewId.CreateViewModel( this.NavigationController );
            this.SelectedIndex = state.Activity.IsNull ? -1 : this.ActivityList.FindActivity( state.Activity );
        }

        public void Dispose() => this.logFile.Dispose();
    }
}

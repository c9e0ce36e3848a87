using System.Collections.Generic;
using System.Linq;
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.Viewer.Indexes;
using PostSharp.Frigate.Viewer.Navigation;
using PostSharp.Frigate.Viewer.Threads;

namespace PostSharp.Frigate.Viewer
{
    /// <summary>
    /// The view model of an open log file, which the host window gives its thread and index lists as their
    /// <c>DataContext</c> (no part holds it; written from the callers in <c>ThreadListView</c>).
    /// </summary>
    public class LogFileViewModel
    {
        public LogFileViewModel( LogFile logFile, NavigationController navigationController )
        {
            this.LogFile = logFile;
            this.NavigationController = navigationController;
            this.Threads = logFile.Process.Threads.Select( t => new ThreadViewModel( t ) ).ToList();
            this.Indexes = logFile.Process.Indexes.Values.Select( i => new IndexViewModel( i ) ).ToList();
        }

        public LogFile LogFile { get; }

        public NavigationController NavigationController { get; }

        public IReadOnlyList<ThreadViewModel> Threads { get; }

        public IReadOnlyList<IndexViewModel> Indexes { get; }
    }
}

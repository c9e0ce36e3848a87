/*
 * Writes a sample log to a unique temporary file for each test instance, opens it in a viewer host
 * and checks the view models built from it. It covers the thread and index lists, expanding and
 * collapsing the thread's activity rows, an exception's details, and navigation between an index
 * view and the thread view. The constructor writes the file before each test and Dispose deletes
 * it afterwards, so no two tests read the same log.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Documents;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Tests;
using PostSharp.Frigate.Viewer.Activities;
using PostSharp.Frigate.Viewer.Example;
using PostSharp.Frigate.Viewer.Navigation;
using Xunit;

namespace PostSharp.Frigate.Viewer.Tests
{
    public sealed class ViewModelTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" format (32 hex digits, no dashes) keeps concurrent or repeated runs from
        /// writing to the same file.
        /// </summary>
        private readonly string path = Path.Combine( Path.GetTempPath(), "frigate-viewer-" + Guid.NewGuid().ToString( "N" ) + ".log" );

        public ViewModelTests() => SampleLog.Write( this.path );

        public void Dispose() => File.Delete( this.path );

        /// <summary>
        /// Joins the text of the Run inlines only; any other inline kind adds nothing, so the
        /// expected strings below contain no separators.
        /// </summary>
        private static string Text( TextBlock textBlock ) => string.Concat( textBlock.Inlines.OfType<Run>().Select( r => r.Text ) );

        [Fact]
        public void ViewModelsShowThreadsActivitiesAndIndexes()
        {
            using ( var host = new ViewerHost( this.path ) )
            {
                Assert.Equal( new[] { "Main", "Worker" }, host.LogFile.Threads.Select( t => t.Name ) );
                var index = Assert.Single( host.LogFile.Indexes );
                Assert.Equal( ("requests", 1), (index.Name, index.Count) );

                // The thread view: the thread's root is hidden, its one activity is a collapsed row.
                var list = host.OpenThread( SampleLog.MainThreadId );
                var outer = Assert.Single( list );
                Assert.Equal( "Outer(\"disk\", 3, 2.5)", Text( outer.Description ) );
                Assert.Equal( (ActivityStatus.Failed, 1, false), (outer.Status, outer.ChildrenCount.Value, outer.IsExpanded) );

                // Expanding the only row inserts its single child directly after it, so the list
                // grows from 1 to 2 rows and the child sits at position 1.
                outer.IsExpanded = true;
                Assert.Equal( 2, list.Count );
                var inner = list[1];
                Assert.Equal( ("Inner", 1, "Inner failed"), (Text( inner.Description ), inner.Depth, Text( inner.Outcome )) );
                Assert.Equal( 0, list.FindParent( 1 ) );

                var exception = new ExceptionViewModel( host.NavigationController, inner.Node.Exception );
                Assert.Equal( ("System.IO.IOException", "Disk full"), (exception.ExceptionType, exception.Message) );
                Assert.Single( exception.StackFrames );

                outer.Collapse();
                Assert.Equal( 1, list.Count );

                // The index view lists the indexed activity; going back reopens the thread view.
                host.NavigationController.CurrentState = NavigationState.CreateIndexView( index.IndexModel );
                Assert.Equal( new[] { "Request 1" }, host.ActivityList.Select( a => Text( a.Description ) ) );
                // Going back restores the thread view, and its selection is its first row, index
                // 0.
                host.NavigationController.NavigateBackward();
                Assert.Equal( "Outer", host.ActivityList[0].MethodName );
                Assert.Equal( 0, host.SelectedIndex );
            }
        }
    }
}

/*
 * Code-behind for the thread list; a double-click on a row opens that thread's view.
 */
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Threads
{
    public partial class ThreadListView : UserControl
    {
        public ThreadListView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Casts the selected row to ThreadViewModel and the DataContext to LogFileViewModel. It
        /// then replaces the navigation state with a thread view for that thread.
        /// </summary>
        private void DataGrid_MouseDoubleClick( object sender, MouseButtonEventArgs e )
        {
            var selectedThread = (ThreadViewModel) this.dataGrid.SelectedItem;
            var list = (LogFileViewModel) this.DataContext;
            list.NavigationController.CurrentState = NavigationState.CreateThreadView( selectedThread.Thread );
        }
    }
}

/*
 * Code-behind for a list of indexes. Double-clicking a selected grid row hands that row's index to
 * the shared navigation controller, which then shows a view of that index.
 */
using System.Windows.Controls;
using System.Windows.Input;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Indexes
{
    public partial class IndexListView : UserControl
    {
        public IndexListView()
        {
            this.InitializeComponent();
        }

        private void DataGrid_MouseDoubleClick( object sender, MouseButtonEventArgs e )
        {

            var item = (IndexViewModel)this.dataGrid.SelectedItem;

            // A double-click with no row selected does nothing.
            if ( item != null )
            {
                NavigationController.Instance.CurrentState = NavigationState.CreateIndexView( item.IndexModel );
            }
        }
    }
}

/*
 * Shows an activity list view model in a DataGrid, where activities are expanded or collapsed by a
 * toggle button or the arrow keys, and Home and End jump between parent rows. Expanding or
 * collapsing changes the list itself, so every toggle rebinds the grid and reselects the row by
 * the index it had before. Context menu items turn the clicked row's activity into a thread view
 * or logical view state on the navigation controller.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PostSharp.Frigate.FileFormat.Model;
using PostSharp.Frigate.FileFormat.Structure;
using PostSharp.Frigate.Viewer.Navigation;

namespace PostSharp.Frigate.Viewer.Activities
{
    public partial class ActivityListView : UserControl
    {
        private readonly ActivityListViewModel activityListViewModel;
        private readonly INavigationController navigationController;

        public ActivityListView()
        {       
            this.InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor so the XAML is loaded before the grid is bound.
        /// </summary>
        public ActivityListView( ActivityListViewModel activityListViewModel, INavigationController navigationController )
            : this()
        {
            this.navigationController = navigationController;
            this.activityListViewModel = activityListViewModel;

            // A list holding a single activity is expanded up front so its children are visible at
            // once.
            if ( this.activityListViewModel.Count == 1 )
            {
                activityListViewModel.Expand( activityListViewModel[0] );
            }

            this.dataGrid.ItemsSource = this.activityListViewModel;
            this.SelectIndex( 0 );
        }


        private void OnToggleClicked( object sender, RoutedEventArgs e )
        {
            ActivityViewModel viewActivity = (ActivityViewModel) ((ToggleButton) sender).DataContext;
            this.Toggle( viewActivity );
        }

        private void Toggle( ActivityViewModel activity )
        {
            // The index is read before toggling because the rows change; setting ItemsSource to
            // null and back makes the grid rebuild from the changed list, and the same index is
            // then selected again.
            var index = activity.Index;
            activity.Toggle();
            this.dataGrid.ItemsSource = null;
            this.dataGrid.ItemsSource = this.activityListViewModel;
            this.SelectIndex(index);
        }

        public void SelectIndex( int index )
        {
            // Setting SelectedIndex neither scrolls nor focuses, so ScrollIntoView follows; the
            // row container can be null, for instance when it has not been generated, and the
            // null-conditional then skips moving focus.
            this.dataGrid.SelectedIndex = index;
            this.dataGrid.ScrollIntoView( this.activityListViewModel[index] );
            ( (DataGridRow) this.dataGrid.ItemContainerGenerator.ContainerFromIndex( index ) )?.MoveFocus( new TraversalRequest( FocusNavigationDirection.Next ) );
        }

        private ActivityViewModel SelectedItem
        {
            get { return (ActivityViewModel) this.dataGrid.SelectedItem; }
        }

        private void dataGrid_KeyDown( object sender, KeyEventArgs e )
        {

            switch ( e.Key )
            {
                case Key.Left:
                    // Left collapses an expanded row; on a collapsed row it selects the parent and
                    // toggles that, while a negative FindParent result means there is no parent
                    // and nothing happens.
                    if ( this.SelectedItem.IsExpanded )
                    {
                        this.Toggle( this.SelectedItem );
                    }
                    else
                    {
                        int testIndex = this.activityListViewModel.FindParent( this.SelectedItem.Index );
                        if ( testIndex >= 0 )
                        {
                            this.SelectIndex( testIndex );
                            // The parent is selected first so that SelectedItem refers to it when
                            // toggled.
                            this.Toggle( this.SelectedItem );
                        }
                    }
                    // Marking the key handled keeps the grid's own arrow handling from also moving
                    // the selection.
                    e.Handled = true;
                    break;

                case Key.Right:
                    // Right only expands; on an already expanded row the key is still consumed and
                    // nothing changes.
                    if ( !this.SelectedItem.IsExpanded )
                    {
                        this.Toggle( this.SelectedItem );
                    }
                    e.Handled = true;
                    break;

                case Key.Home:
                {
                    // Home moves to the parent without toggling anything.
                    int testIndex = this.activityListViewModel.FindParent( this.SelectedItem.Index );
                    if ( testIndex >= 0 )
                    {
                        this.SelectIndex( testIndex );
                    }
                    e.Handled = true;
                    break;
                }

                case Key.End:
                {
                    // End moves to the row FindNextParent returns; a negative result leaves the
                    // selection where it was.
                    int testIndex = this.activityListViewModel.FindNextParent( this.SelectedItem.Index );
                    if ( testIndex >= 0 )
                    {
                        this.SelectIndex( testIndex );
                    }
                    e.Handled = true;
                    break;
                }
                    
            }
        }

        private void OnOpenThreadViewClicked( object sender, RoutedEventArgs e )
        {
            ActivityViewModel activity = GetActivityOfContextMenuItem( (MenuItem) sender );
            this.navigationController.CurrentState = NavigationState.CreateThreadView( activity.Node );
        }

        private static ActivityViewModel GetActivityOfContextMenuItem( MenuItem menuItem )
        {
            // The menu item's parent is its ContextMenu, whose PlacementTarget is the DataGridRow
            // it was opened on, and that row's DataContext is the activity.
            return (ActivityViewModel) ( (DataGridRow) ( (ContextMenu) menuItem.Parent ).PlacementTarget ).DataContext;
        }

        private void OnOpenLogicalViewClicked( object sender, RoutedEventArgs e )
        {
            ActivityViewModel activity = GetActivityOfContextMenuItem( (MenuItem) sender );

            // The logical view is opened on the node's LogicalActivity, while the thread view
            // takes the node itself.
            this.navigationController.CurrentState = NavigationState.CreateLogicalView( activity.Node.LogicalActivity );
        }

        private void DataGrid_OnColumnReordering( object sender, DataGridColumnReorderingEventArgs e )
        {
        }

        private void DataGrid_OnColumnReordered( object sender, DataGridColumnEventArgs e )
        {
        }

        private void DataGrid_OnColumnDisplayIndexChanged( object sender, DataGridColumnEventArgs e )
        {

        }
    }
}

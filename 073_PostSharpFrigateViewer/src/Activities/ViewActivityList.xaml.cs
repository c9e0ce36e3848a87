using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using PostSharp.Frigate.FileFormat.Structure;

namespace PostSharp.Frigate.Viewer.Activities
{
    public partial class ActivityListView : UserControl
    {
        private readonly ActivityListViewModel activityListViewModel;
        private readonly ITabFactory tabFactory;

        public ActivityListView()
        {       
            this.InitializeComponent();
        }

        public ActivityListView( ActivityListViewModel activityListViewModel, ITabFactory tabFactory )
            : this()
        {
            this.tabFactory = tabFactory;
            this.activityListViewModel = activityListViewModel;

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
            var index = activity.Index;
            activity.Toggle();
            this.dataGrid.ItemsSource = null;
            this.dataGrid.ItemsSource = this.activityListViewModel;
            this.SelectIndex(index);
        }

        public void SelectIndex( int index )
        {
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
                            this.Toggle( this.SelectedItem );
                        }
                    }
                    e.Handled = true;
                    break;

                case Key.Right:
                    if ( !this.SelectedItem.IsExpanded )
                    {
                        this.Toggle( this.SelectedItem );
                    }
                    e.Handled = true;
                    break;

                case Key.Home:
                {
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

        private unsafe void OnOpenThreadViewClicked( object sender, RoutedEventArgs e )
        {
            ActivityViewModel activity = GetActivityOfContextMenuItem( (MenuItem) sender );
            ThreadSegmentRecord* segmentRecord = (ThreadSegmentRecord*) activity.Node.ThreadSegment.Record;
            this.tabFactory.OpenThreadView(
                activity.Node.Page.GetRecordAddress<ThreadRecord>( segmentRecord->ThreadInfo ),
                activity.Node );
        }

        private static ActivityViewModel GetActivityOfContextMenuItem( MenuItem menuItem )
        {
            return (ActivityViewModel) ( (DataGridRow) ( (ContextMenu) menuItem.Parent ).PlacementTarget ).DataContext;
        }

        private unsafe void OnOpenLogicalViewClicked( object sender, RoutedEventArgs e )
        {
            ActivityViewModel activity = GetActivityOfContextMenuItem( (MenuItem) sender );
            ActivityAddress flow = activity.Node;

            ActivityAddress summaryActivity = flow;

            if (activity.Node.Activity->ActivityKind == ActivityKind.ExecutionFlow)
            {
                summaryActivity = flow.Parent;
                flow = flow.FirstChild;
            }

            this.tabFactory.OpenLogicalView( summaryActivity, flow );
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

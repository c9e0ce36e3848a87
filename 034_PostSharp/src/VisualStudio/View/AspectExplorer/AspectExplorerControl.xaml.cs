/*
 * Hosts two linked tree views: the upper one lists the aspects found in the open solution, and the
 * lower one lists the declarations affected by the aspect type selected above. Services are
 * imported asynchronously, and once they are ready the control subscribes to option changes and
 * solution updates. Both of those lead to InternalRefreshAsync, which rebuilds the trees on a
 * background task through CodeTreeViewModelBuilder and passes in the previous roots as the prior
 * state. Selecting in either tree updates SelectedNode and raises SelectionChanged. Right-click
 * opens an IDE context menu, double-click navigates to code, and the grid flips between rows and
 * columns as the control is resized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.VisualStudio.PlatformUI;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using Task = System.Threading.Tasks.Task;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    [ThreadAffine, NotifyPropertyChanged]
    public partial class AspectExplorerControl : UserControl, IDisposable
    {
        /// <summary>
        /// The upper tree starts out grouped by namespace and type; OnOptionsChanged later replaces
        /// its grouping and sort order with the user's options.
        /// </summary>
        private CodeTreeViewModel aspectTreeViewModel;
        /// <summary>
        /// The lower tree is grouped by project, namespace and type; the options only change its
        /// sort order.
        /// </summary>
        private CodeTreeViewModel affectedDeclarationsTreeViewModel;
        /// <summary>
        /// Created in the constructor, but its members can only be used once WhenInitializedAsync
        /// has completed or IsInitialized is true.
        /// </summary>
        [Child]
        private ImportedServices services;
        [Reference]
        private IWorkspaceService workspaceService;
        /// <summary>
        /// Each refresh cancels the previous source and replaces it; InternalRefreshAsync sets it
        /// back to null on every exit.
        /// </summary>
        [Reference]
        private CancellationTokenSource cancellationTokenSource;


        [Child]
        internal CodeTreeViewModel AspectTreeViewModel => this.aspectTreeViewModel;

        [Child]
        internal CodeTreeViewModel AffectedDeclarationsTreeViewModel => this.affectedDeclarationsTreeViewModel;

        /// <summary>
        /// Stays null until OnInitialized assigns workspaceService, so the view shows "no solution"
        /// text until then.
        /// </summary>
        private PsSolutionInfo Solution => this.workspaceService?.Solution;

        public AspectExplorerControl()
        {
            this.aspectTreeViewModel = new CodeTreeViewModel { Grouping = CodeGrouping.NamespaceType };
            this.affectedDeclarationsTreeViewModel = new CodeTreeViewModel { Grouping = CodeGrouping.ProjectNamespaceType };
            this.services = new ImportedServices();
            
            this.InitializeComponent();
        
            this.AffectedDeclarationsTreeViewModel.Grouping = CodeGrouping.ProjectNamespaceType;

            this.BindTreeView( this.upperTreeView, this.AspectTreeViewModel );
            this.BindTreeView( this.lowerTreeView, this.AffectedDeclarationsTreeViewModel );
            // The control is its own binding source, so the XAML can bind to properties such as
            // NoAspectText and the visibility properties.
            this.DataContext = this;
            
            // The continuation runs on the synchronization context of the constructing (UI)
            // thread, so OnInitialized can touch controls and subscribe handlers there; with no
            // continuation options it also runs if the initialization task faults.
            this.services.WhenInitializedAsync()
                .ContinueWith( _ => this.OnInitialized(), TaskScheduler.FromCurrentSynchronizationContext() );
        }

        /// <summary>
        /// Read by NoAspectText; it becomes true only at the end of OnInitialized.
        /// </summary>
        private bool isInitialized = false;

        private void BindTreeView( TreeView treeView, CodeTreeViewModel viewModel )
        {
            treeView.DataContext = viewModel;
            // LayoutUpdated fires after every layout pass, so the view model's Height keeps
            // following the tree's rendered height, truncated to an int.
            treeView.LayoutUpdated += ( s, e ) => viewModel.Height = (int) treeView.ActualHeight;
        }

        protected override void OnRenderSizeChanged( SizeChangedInfo sizeInfo )
        {
            base.OnRenderSizeChanged( sizeInfo );

            // Horizontal layout needs a landscape size and a width above 400. For example, 500x300
            // goes horizontal, 350x200 stays vertical, and 500x600 stays vertical.
            if ( sizeInfo.NewSize.Width > sizeInfo.NewSize.Height )
            {
                if ( sizeInfo.NewSize.Width > 400 )
                {
                    this.SwitchToHorizontalLayout();
                }
                else
                {
                    this.SwitchToVerticalLayout();
                }
            }
            else
            {
                this.SwitchToVerticalLayout();
            }
        }

        private void SwitchToHorizontalLayout()
        {
            // The grid uses either rows or columns, never both, so an empty column collection
            // means it is still vertical. Each row height becomes a column width, and each child
            // keeps its index and moves from row n to column n.
            if ( this.grid.ColumnDefinitions.Count == 0 )
            {
                foreach ( RowDefinition row in this.grid.RowDefinitions )
                {
                    this.grid.ColumnDefinitions.Add( new ColumnDefinition { Width = row.Height } );
                }

                this.grid.RowDefinitions.Clear();

                foreach ( UIElement child in this.grid.Children )
                {
                    Grid.SetColumn( child, Grid.GetRow( child ) );
                }
            }
        }

        /// <summary>
        /// Mirror of SwitchToHorizontalLayout. It runs only while no rows exist, turning each
        /// column width into a row height and moving children from column n to row n.
        /// </summary>
        private void SwitchToVerticalLayout()
        {
            if ( this.grid.RowDefinitions.Count == 0 )
            {
                foreach ( ColumnDefinition column in this.grid.ColumnDefinitions )
                {
                    this.grid.RowDefinitions.Add( new RowDefinition { Height = column.Width } );
                }

                this.grid.ColumnDefinitions.Clear();

                foreach ( UIElement child in this.grid.Children )
                {
                    Grid.SetRow( child, Grid.GetColumn( child ) );
                }
            }
        }

        public bool IsRefreshing => this.workspaceService?.IsRefreshing ?? false;

        public string RefreshingReason => this.workspaceService?.RefreshingReason;

        public Visibility ProgressBarVisibility => this.IsRefreshing ? Visibility.Visible : Visibility.Collapsed;

        public Visibility GridVisibility => this.areAspectsAvailable ? Visibility.Visible : Visibility.Collapsed;
        
        /// <summary>
        /// The placeholder panel appears only when a solution is open, no refresh is running and
        /// the last refresh found no aspects.
        /// </summary>
        public Visibility NoAspectPanelVisibility => !this.areAspectsAvailable 
                                                     && !this.IsRefreshing
                                                     && this.Solution != null
                                                     && this.ProgressBarVisibility != Visibility.Visible
            ? Visibility.Visible
            : Visibility.Collapsed;

        /// <summary>
        /// The checks run in priority order and the first match wins. For example, while
        /// initialization is pending the "initializing" text is shown even if a solution is open.
        /// When aspects are available the text is empty.
        /// </summary>
        public string NoAspectText
        {
            get
            {
                if ( !this.isInitialized )
                {
                    return "PostSharp Tools for Visual Studio is initializing.";
                }
                else if ( this.IsRefreshing )
                {
                    return "Aspect Explorer is refreshing.";
                }
                else if ( this.Solution == null )
                {
                    return "No solution has been opened.";
                }
                else if ( !this.areAspectsAvailable )
                {
                    return "There is no aspect in the current solution, or the solution has not been built.";
                }
                else
                {
                    return "";
                }
            }
        }
        
        /// <summary>
        /// Handlers are subscribed first. Then the call to OnOptionsChanged with null arguments
        /// copies the current options into both tree models, which triggers the first refresh if
        /// they differ from the defaults. isInitialized is set last, so the initializing message
        /// stays until this finishes.
        /// </summary>
        private void OnInitialized()
        {
            this.services.AspectExplorerOptions.Changed += this.OnOptionsChanged;
            this.services.WorkspaceService.SolutionUpdated += this.OnSolutionUpdated;
            this.workspaceService = this.services.WorkspaceService;
            this.OnOptionsChanged( null, null );
            this.isInitialized = true;
        }

        /// <summary>
        /// A refresh is started only when a sort order or the upper grouping actually differs from
        /// the model. The returned task is not awaited.
        /// </summary>
        private void OnOptionsChanged( object sender, EventArgs e )
        {
            IAspectExplorerOptions options = this.services.AspectExplorerOptions;

            bool changed = false;

            if ( this.AspectTreeViewModel.SortOrder != options.UpperPanelSortOrder ||
                this.AspectTreeViewModel.Grouping != options.UpperPanelGrouping )
            {
                this.AspectTreeViewModel.SortOrder = options.UpperPanelSortOrder;
                this.AspectTreeViewModel.Grouping = options.UpperPanelGrouping;
                changed = true;
            }

            if ( this.AffectedDeclarationsTreeViewModel.SortOrder != options.LowerPanelSortOrder )
            {
                this.AffectedDeclarationsTreeViewModel.SortOrder = options.LowerPanelSortOrder;
                changed = true;
            }

            if ( changed )
            {
                this.InternalRefreshAsync();
            }
        }

        /// <summary>
        /// Written by InternalRefreshAsync: true only after both trees were rebuilt, and false when
        /// there is no solution or no aspect.
        /// </summary>
        private bool areAspectsAvailable;
        
        /// <summary>
        /// Falls back to an empty array when nothing is selected, so bindings never see null.
        /// </summary>
        [SafeForDependencyAnalysis]
        public ICollection<DeclarationInfo> SelectedDeclarations => (ICollection<DeclarationInfo>) this.SelectedNode?.Declarations 
                                                                    ?? Array.Empty<DeclarationInfo>();


        #region SelectedNode

        private CodeTreeNodeViewModel selectedNode;

        [Reference]
        internal CodeTreeNodeViewModel SelectedNode
        {
            get
            {
                return this.selectedNode;
            }

            private set
            {
                this.selectedNode = value;
            }
        }

        #endregion

        private void OnSolutionUpdated( object sender, EventArgs e )
        {
            this.InternalRefreshAsync();
        }
        

        /// <summary>
        /// Cancels any refresh still in progress, then clears both roots so the trees are empty
        /// while the new ones are built. The old roots are kept and handed to the builder as the
        /// prior state. Only a solution with at least one aspect reaches the early return that
        /// marks aspects as available; every other path falls through and sets the flag to false.
        /// </summary>
        private async Task InternalRefreshAsync()
        {
            this.cancellationTokenSource?.Cancel();
            this.cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = this.cancellationTokenSource.Token;

            try
            {
                TraceUtility.TraceInformation( "Refreshing the aspect browser." );

                // Backup upper state.
                CodeTreeNodeViewModel upperState = this.AspectTreeViewModel.Root;
                // The old lower root is passed to PopulateAffectedDeclarationsAsync so the rebuilt
                // lower tree can use it.
                CodeTreeNodeViewModel lowerState = this.AffectedDeclarationsTreeViewModel.Root;

                this.AspectTreeViewModel.Root = null;
                this.AffectedDeclarationsTreeViewModel.Root = null;
                
                // Update the upper treeview
                if (this.Solution != null)
                {
                    if (this.Solution.Aspects.Count > 0)
                    {
                        var builder = new CodeTreeViewModelBuilder(
                            this.Solution,
                            this.services.LanguageService,
                            this.AspectTreeViewModel.Grouping,
                            this.AspectTreeViewModel.SortOrder );

                        var aspects = this.Solution.Aspects;
                        // Collection and limit are read into locals on the UI thread before the
                        // work moves to the thread pool.
                        var maxVisibleNodes = this.AspectTreeViewModel.MaxVisibleNodeCount;

                        // Task.Run with an async lambda yields a task of a task. The first await
                        // gets the inner task and the second gets the (root, selection) tuple. The
                        // continuation resumes on the UI context, so the assignments below run
                        // there.
                        var (newRoot, selectedItem) = 
                            await await Task.Run(
                                () => builder.PopulateAspectsInSolutionAsync( 
                                    aspects, 
                                    upperState,
                                    maxVisibleNodes,
                                    cancellationToken ),
                                cancellationToken );

                        this.AspectTreeViewModel.Root = newRoot;
                        
                        // The builder returns the node to select together with the new root.
                        this.AspectTreeViewModel.SelectedNode = selectedItem;

                        // Shares the refresh's token, so cancelling this refresh also stops the
                        // lower tree's rebuild.
                        await this.PopulateAffectedDeclarationsAsync( lowerState, cancellationToken );

                        this.areAspectsAvailable = true;

                        TraceUtility.TraceInformation( "Refreshing the aspect browser: finished." );

                        return;
                    }
                    else
                    {
                        TraceUtility.TraceInformation( "Nothing updated: the solution does not contain any aspect." );
                    }
                }
                else
                {
                    TraceUtility.TraceInformation( "Nothing updated: solution is null." );
                }

                this.areAspectsAvailable = false;
            }
            finally
            {
                // Runs on every exit, including when cancellation exceptions leave the method.
                this.cancellationTokenSource = null;
            }
        }
        
        /// <summary>
        /// The old lower root is detached first and reused as the prior state for the rebuild. The
        /// new selection is stored in both the tree model and SelectedNode, and the stale
        /// modification list is cleared. The rebuild uses CancellationToken.None and is not
        /// awaited, so it continues in the background.
        /// </summary>
        private void UpperTreeView_OnSelectedItemChanged( object sender, RoutedPropertyChangedEventArgs<object> e )
        {
            // Remove the old lower nodes.
            var oldLowerNodes = this.AffectedDeclarationsTreeViewModel.Root;
            this.AffectedDeclarationsTreeViewModel.Root = null;

            // Update the node selection.
            var selectedNode = (CodeTreeNodeViewModel) e.NewValue;
            this.AspectTreeViewModel.SelectedNode = selectedNode;
            this.SelectedNode = selectedNode;
            
            // Update the lower treeview.
            this.modificationsListBox.Items.Clear();
            this.OnSelectionChanged();

            // Populate affected declarations in a background thread.
            this.PopulateAffectedDeclarationsAsync( oldLowerNodes, CancellationToken.None );
        }

        /// <summary>
        /// Only nodes of kind Type produce lower content; any other selection, or no selection,
        /// leaves the lower tree empty.
        /// </summary>
        private async Task PopulateAffectedDeclarationsAsync( CodeTreeNodeViewModel restoreState, CancellationToken cancellationToken )
        {
            this.AffectedDeclarationsTreeViewModel.Root = null;

            var selectedText = this.AspectTreeViewModel.SelectedNode;

            if ( selectedText != null && selectedText.Kind == DeclarationKind.Type )
            {
                var builder = new CodeTreeViewModelBuilder( this.Solution, this.services.LanguageService,
                    this.AffectedDeclarationsTreeViewModel.Grouping,
                    this.AffectedDeclarationsTreeViewModel.SortOrder );

                // Each declaration is looked up in the solution's aspect collection, and lookups
                // that return null are dropped before the background build.
                var declarations = selectedText.Declarations
                    .Select( a => this.Solution.Aspects[a] )
                    .Where( a => a != null )
                    .ToList();

                var maxVisibleNodes = this.AffectedDeclarationsTreeViewModel.MaxVisibleNodeCount;

                // We are probably not interested to know which node is now selected.
                (CodeTreeNodeViewModel newRoot, CodeTreeNodeViewModel _) = await await Task.Run(
                    () => builder.PopulateAffectedDeclarationsAsync( declarations, restoreState, maxVisibleNodes, cancellationToken ),
                    cancellationToken );

                this.AffectedDeclarationsTreeViewModel.Root = newRoot;
            }
        }

        private void LowerTreeView_OnSelectedItemChanged( object sender, RoutedPropertyChangedEventArgs<object> e )
        {
            // The chained assignment stores the same node as both the lower tree's selection and
            // the control's SelectedNode.
            this.AffectedDeclarationsTreeViewModel.SelectedNode = SelectedNode = (CodeTreeNodeViewModel) e.NewValue;
            
            this.modificationsListBox.Items.Clear();
            
            var node = this.AspectTreeViewModel.SelectedNode;

            if ( node != null )
            {
                // Lists the join-point effects that come from aspects not declared on the selected
                // node itself. For example, if the node's declarations include A's declaration and
                // it has effects from aspects A and B, only B's descriptions are added.
                if ( this.SelectedNode?.Effects != null && node != null )
                {
                    foreach ( var o in this.SelectedNode.Effects.OfType<JoinPointInfo>())
                    {
                        if ( !this.SelectedNode.Declarations.Contains( o.Aspect.AspectDeclaration ) )
                        {
                            this.modificationsListBox.Items.Add(o.Description);
                        }
                    }
                }
            }

            this.OnSelectionChanged();
        }

        private void UpperTreeView_OnMouseRightButtonUp( object sender, MouseButtonEventArgs e )
        {
            this.OpenContextMenu( this.upperTreeView, ContextMenuId.AspectBrowserUpperPane, e );
        }

        private void LowerTreeView_OnMouseRightButtonUp( object sender, MouseButtonEventArgs e )
        {
            this.OpenContextMenu( this.lowerTreeView, ContextMenuId.AspectBrowserLowerPane, e );
        }

        private void OpenContextMenu( TreeView tree, ContextMenuId menuId, MouseButtonEventArgs e )
        {
            // Selecting the item under the pointer first makes the context menu act on the
            // right-clicked node rather than on the previous selection.
            this.UpdateSelectedNode( tree, e.OriginalSource );
            
            if ( services.IsInitialized )
            {
                // The mouse position is converted from control coordinates to screen coordinates
                // for the IDE menu, and the returned task is not awaited.
                services.IdeService.ShowContextMenuAsync( menuId, this.PointToScreen( e.GetPosition( this ) ), CancellationToken.None );
            }
        }

        private void UpperTreeView_OnMouseDoubleClick( object sender, MouseButtonEventArgs e )
        {
            var selectedItem = this.AspectTreeViewModel.SelectedNode;
            if ( selectedItem != null && selectedItem.Declarations.Count > 0 )
            {
                // Navigates to the first declaration of the node; a node without declarations does
                // nothing.
                this.NavigateToAsync( selectedItem.Declarations.First() );
            }
        }

        private void LowerTreeView_OnMouseDoubleClick( object sender, MouseButtonEventArgs e )
        {
            var selectedItem = this.AffectedDeclarationsTreeViewModel.SelectedNode;
            if ( selectedItem != null && selectedItem.Declarations.Count > 0 )
            {
                this.NavigateToAsync( selectedItem.Declarations.First() );
            }
        }

        public event Action SelectionChanged;

        protected virtual void OnSelectionChanged()
        {
            this.SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Walks up from the clicked element to its enclosing TreeViewItem; a click outside any
        /// item changes nothing. Setting IsSelected makes WPF raise the tree's selected-item
        /// change, and the reference check raises SelectionChanged here only when the node really
        /// differs from SelectedNode.
        /// </summary>
        private void UpdateSelectedNode( TreeView treeView, object selectedElement )
        {
            var selectedItem = FindAncestorOrSelf<TreeViewItem>( selectedElement );
            if ( selectedItem != null )
            {
                selectedItem.IsSelected = true;
                var selectedNode = (CodeTreeNodeViewModel) selectedItem.DataContext;
                if ( !ReferenceEquals( this.SelectedNode, selectedNode ) )
                {
                    this.SelectedNode = selectedNode;
                    this.OnSelectionChanged();
                }
            }
        }

        private Task NavigateToAsync( DeclarationInfo declaration )
        {
            // Usage is reported before navigation starts, and the caller receives the navigation
            // task.
            MetricsUtilities.ReportFeatureUsage( "PostSharpExplorer.GoToDeclaration" );
            return this.services.CodeLocationService.GoToDeclarationAsync( declaration, CancellationToken.None );
        }

        /// <summary>
        /// A FrameworkElement can search its ancestors directly. A FrameworkContentElement, such as
        /// a text run, first walks logical parents to the nearest FrameworkElement and searches
        /// from there. Null or any other type yields null.
        /// </summary>
        private static T FindAncestorOrSelf<T>( object element ) where T : DependencyObject
        {
            switch ( element )
            {
                case FrameworkElement frameworkElement:
                    return frameworkElement.FindAncestorOrSelf<T>();
                case FrameworkContentElement contentElement:
                {
                    for ( DependencyObject item = contentElement; item != null; item = LogicalTreeHelper.GetParent( item ) )
                    {
                        if ( item is FrameworkElement frameworkElementInternal )
                        {
                            return frameworkElementInternal.FindAncestorOrSelf<T>();
                        }
                    }

                    return default;
                }
                default:
                    return default;
            }
        }

        public void Dispose()
        {
            // Before initialization no handler was attached, so unsubscribing is only attempted
            // once the services are available.
            if ( this.services.IsInitialized )
            {
                this.services.WorkspaceService.SolutionUpdated -= this.OnSolutionUpdated;
            }
        }

        /// <summary>
        /// The properties are filled in when the services are imported during asynchronous
        /// initialization, and they are only read after that completes.
        /// </summary>
        [ImportServices]
        private class ImportedServices : AsyncInitializedObject
        {
            [Reference] public ILanguageService LanguageService { get; private set; }

            [Reference]
            public IGoToDeclarationService CodeLocationService { get; private set; }

            [Reference] public IIdeService IdeService { get; private set; }
            [Reference] public IWorkspaceService WorkspaceService { get; private set; }
            [Reference] public IAspectExplorerOptions AspectExplorerOptions { get; private set; }
        }
    }
}

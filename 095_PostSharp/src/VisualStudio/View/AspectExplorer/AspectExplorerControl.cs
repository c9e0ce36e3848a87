/*
 * A Visual Studio tool-window control that browses aspects in two linked tree views. The upper
 * tree lists the solution's aspect classes. Selecting one rebuilds the lower tree with the code
 * that aspect affects, and each lower node carries an Effects list of instances, targets and join
 * points. Selecting a lower node highlights related nodes in both trees when details are on, and
 * lists that node's join-point descriptions. Services are imported only once the global service
 * provider is ready, and the theme is loaded before the control becomes visible. Any change to the
 * solution, the options or the theme rebuilds both trees while keeping their saved expansion and
 * selection.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Ceip;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Constraints;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using Project = EnvDTE.Project;
using Thread = System.Threading.Thread;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    [ThreadAffine]
    public class AspectExplorerControl : UserControl
    {
        /// <summary>
        /// Current solution model; the Solution setter keeps the Updated subscription on whichever
        /// instance is stored here.
        /// </summary>
        [Reference] private SolutionInfo solution;
        /// <summary>
        /// Last node selected in either tree, so it may belong to the upper or the lower view;
        /// SelectedDeclaration and SelectedNode read it.
        /// </summary>
        [Reference] private CodeTreeNode selectedNode;
        /// <summary>
        /// Copy of the ShowDetails option; OnOptionsChanged compares against it to decide whether a
        /// refresh is needed.
        /// </summary>
        private bool showDetails;
        /// <summary>
        /// Set while InternalRefresh rebuilds the trees, so the AfterSelect handlers ignore the
        /// selection changes caused by clearing and restoring state.
        /// </summary>
        private bool refreshInProgress;

        /// <summary>
        /// MEF imports such as this one stay null until OnServiceProviderInitialized calls
        /// SatisfyImportsOnce.
        /// </summary>
        [Reference, Import]
        private IOptionsService optionsService;
        [Reference, Import]
        private IGoToDeclarationService codeLocationService;
        [Import, Reference] 
        private IIdeService ideService;
        
        [Import( typeof(SVsServiceProvider))] 
        [Reference]
        private IServiceProvider serviceProvider;
        /// <summary>
        /// Fetched from the service provider during initialization; GetColor depends on it, so
        /// LoadTheme cannot run before that.
        /// </summary>
        [Reference] private IVsUIShell2 shell;

        [Reference, Import]
        private ThemeService themeService;

        public AspectExplorerControl()
        {
            // The ShowNoAspectMessage call below relies on InitializeComponent having already
            // created the panels.
            this.InitializeComponent();
            this.ShowNoAspectMessage();
            // Setup that needs services is deferred until the global service provider exists.
            GlobalServiceProvider.AddInitializeAction( this.OnServiceProviderInitialized );
            // The lower tree's grouping is fixed here, because OnOptionsChanged only syncs its
            // sort order.
            this.lowerTreeView.Grouping = CodeGrouping.ProjectNamespaceType;
            // Kept hidden until LoadTheme has applied colors and then sets Visible back to true.
            this.Visible = false;
        }

        /// <summary>
        /// Reapplies colors and the theme-specific image list whenever the IDE theme changes.
        /// </summary>
        private void OnThemeChanged( ThemeChangedEventArgs e )
        {
            this.LoadTheme();
        }

        // I could not make this work another way. Load it synchronously to ensure it's loaded before we show the control.
        private void LoadTheme()
        {
            // Each color is read from the IDE shell, so this requires the shell field to be set.
            Color unselectedBordersColor = this.GetColor( __VSSYSCOLOREX.VSCOLOR_TOOLWINDOW_BORDER );
            Color selectedBordersColor = this.GetColor( __VSSYSCOLOREX.VSCOLOR_TOOLWINDOW_BACKGROUND );
            Color controlColor = this.GetColor( __VSSYSCOLOREX.VSCOLOR_PANEL_TEXT );
            Color backgroundColor = this.GetColor( __VSSYSCOLOREX.VSCOLOR_TOOLWINDOW_BACKGROUND );

            this.BackColor = backgroundColor;

            // This loop reaches only direct children (the outer split container and the no-aspect
            // panel), so nested controls get their colors explicitly below.
            foreach ( Control control in this.Controls )
            {
                control.BackColor = backgroundColor;
                control.ForeColor = controlColor;
            }

            this.lowerTreeView.BackColor = backgroundColor;
            this.lowerTreeView.ForeColor = controlColor;

            this.upperTreeView.BackColor = backgroundColor;
            this.upperTreeView.ForeColor = controlColor;

            this.modificationsListBox.BackColor = backgroundColor;
            this.modificationsListBox.ForeColor = controlColor;

            // Split containers take the border color so the splitter bar shows between panels that
            // are painted with the background color.
            this.splitContainer1.BackColor = unselectedBordersColor;
            this.splitContainer1.Panel1.BackColor = backgroundColor;
            this.splitContainer1.Panel2.BackColor = backgroundColor;

            this.splitContainer2.Panel1.BackColor = backgroundColor;
            this.splitContainer2.Panel2.BackColor = backgroundColor;
            this.splitContainer2.BackColor = unselectedBordersColor;

            this.lowerBrowserPanel.BackColor = selectedBordersColor;

            // Set the image list according to the theme requirements.
            var theme = backgroundColor.R < 50 && backgroundColor.G < 50 && backgroundColor.B < 50
                                    ? Theme.Dark
                                    : Theme.Light;

            // The image list is created again on every theme change, and both trees share it.
            var imageList = this.themeService.CreateImageList( this, this.components, theme );
            this.upperTreeView.ImageList = imageList;
            this.lowerTreeView.ImageList = imageList;

            // On the first call this reveals the control that the constructor hid.
            this.Visible = true;
        }

        /// <summary>
        /// Asks the shell for an extended system color and converts the returned Win32 COLORREF
        /// value into a Color.
        /// </summary>
        private Color GetColor( __VSSYSCOLOREX colorComponent )
        {
            uint colorAsUint;
            this.shell.GetVSSysColorEx( (int) colorComponent, out colorAsUint );

            return ColorTranslator.FromWin32( (int) colorAsUint );
        }

        /// <summary>
        /// Chooses side-by-side or stacked panes from the control's shape, then splits the longer
        /// dimension into thirds.
        /// </summary>
        protected override void OnResize( EventArgs e )
        {
            base.OnResize( e );

            Orientation orientation;
            double newSize;

            // Vertical orientation is chosen only when the control is wider than tall and more
            // than 400 pixels wide. A 900x600 control therefore gets splitter distances of 600 and
            // 300 from its width. The default 323x780 size stays horizontal and gets 520 and 260
            // from its height.
            if ( this.Width > this.Height && this.Width > 400 )
            {
                orientation = Orientation.Vertical;
                newSize = this.Width;
            }
            else
            {
                orientation = Orientation.Horizontal;
                newSize = this.Height;
            }

            this.splitContainer1.Orientation = orientation;
            this.splitContainer2.Orientation = orientation;


            this.splitContainer1.SplitterDistance = (int) ( newSize * 2.0 / 3.0 );
            this.splitContainer2.SplitterDistance = (int) ( newSize / 3.0 );


            this.PerformLayout();
        }

        /// <summary>
        /// Runs after the service provider is ready. The order matters: imports are filled first,
        /// then the shell is fetched, then the theme is loaded, then the options are applied.
        /// </summary>
        private void OnServiceProviderInitialized( ICompositionService compositionService )
        {
            // Fills every Import field on this control; none of them can be used before this call.
            compositionService.SatisfyImportsOnce( this );

            this.optionsService.AspectExplorerOptions.Changed += this.OnOptionsChanged;


            // Obtained before LoadTheme because GetColor calls into it.
            this.shell = (IVsUIShell2)this.serviceProvider.GetService( typeof( SVsUIShell ) );



            LoadTheme();
            this.AutoScaleMode = AutoScaleMode.None;
            this.themeService.ApplyTheme( this, false );




            // Index 0 becomes the default image for nodes that do not set their own.
            this.upperTreeView.ImageIndex = 0;
            this.lowerTreeView.ImageIndex = 0;



            // Applies the current options once at startup. A refresh happens only if they differ
            // from the designer defaults.
            this.OnOptionsChanged( null, null );

            // Subscribed after the first theme load, so later theme changes recolor the control.
            VSColorTheme.ThemeChanged += this.OnThemeChanged;
        }

        /// <summary>
        /// Syncs tree sorting, grouping and the details flag from the options, and rebuilds at most
        /// once no matter how many settings changed.
        /// </summary>
        private void OnOptionsChanged( object sender, EventArgs e )
        {
            IAspectExplorerOptions options = this.optionsService.AspectExplorerOptions;
            bool refresh = false;
            // The upper tree's grouping is compared as well as its sort order; for the lower tree
            // only the sort order comes from the options.
            if ( this.upperTreeView.SortOrder != options.UpperPanelSortOrder ||
                 this.upperTreeView.Grouping != options.UpperPanelGrouping )
            {
                this.upperTreeView.SortOrder = options.UpperPanelSortOrder;
                this.upperTreeView.Grouping = options.UpperPanelGrouping;
                refresh = true;
            }

            if ( this.lowerTreeView.SortOrder != options.LowerPanelSortOrder )
            {
                this.lowerTreeView.SortOrder = options.LowerPanelSortOrder;
                refresh = true;
            }

            if ( this.showDetails != options.ShowDetails )
            {
                this.showDetails = options.ShowDetails;
                refresh = true;
            }

            if ( refresh )
            {
                this.InternalRefresh();
            }
        }


        /// <summary>
        /// Returns the declaration of the last node selected in either tree, or null when nothing
        /// has been selected.
        /// </summary>
        public DeclarationInfo SelectedDeclaration
        {
            get { return this.selectedNode != null ? this.selectedNode.Declaration : null; }
        }

        internal CodeTreeNode SelectedNode
        {
            get { return this.selectedNode; }
        }

        /// <summary>
        /// Lets mnemonic keys reach the control's labels while a space is passed on to the base
        /// handler instead.
        /// </summary>
        [UIPermission( System.Security.Permissions.SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows )]
        protected override bool ProcessDialogChar( char charCode )
        {
            if ( charCode != ' ' && this.ProcessMnemonic( charCode ) )
            {
                return true;
            }

            return base.ProcessDialogChar( charCode );
        }


        #region Aspects

        protected override bool CanEnableIme
        {
            get { return true; }
        }


        /// <summary>
        /// Replacing the solution moves the Updated subscription to the new instance and always
        /// rebuilds, even when the value is unchanged.
        /// </summary>
        public SolutionInfo Solution
        {
            get { return this.solution; }
            set
            {
                if ( this.solution != null )
                {
                    // Detaching first keeps a replaced solution from triggering refreshes on this
                    // control later.
                    this.solution.Updated -= this.OnSolutionUpdated;
                }

                this.solution = value;

                if ( this.solution != null )
                {
                    TraceUtility.TraceInformation( "AspectExplorerControl now has a Solution!" );
                    this.solution.Updated += this.OnSolutionUpdated;
                }
                else
                {
                    TraceUtility.TraceWarning( "AspectExplorerControl: setting Solution to null!" );
                }

                // A null solution leads InternalRefresh to show the no-aspect message.
                this.InternalRefresh();
            }
        }


        /// <summary>
        /// Gets the aspect that is currently selected in the 
        /// Aspects panel, or <c>null</c> if there is no node selected.
        /// </summary>
        internal DeclarationInfo SelectedAspect
        {
            // The cast assumes every node in the upper tree is a CodeTreeNode.
            get { return this.upperTreeView.SelectedNode != null ? ( (CodeTreeNode) this.upperTreeView.SelectedNode ).Declaration : null; }
        }

        /// <summary>
        /// Gets the join point that is currently selected in the 
        /// join point and advices panel, or <c>null</c> if there is no node selected.
        /// </summary>
        internal DeclarationInfo SelectedJoinPoint
        {
            get { return this.lowerTreeView.SelectedNode != null ? ( (CodeTreeNode) this.lowerTreeView.SelectedNode ).Declaration : null; }
        }

        /// <summary>
        /// Solution updates may be raised off the UI thread; the Dispatched attribute runs this
        /// handler on the control's thread, as ThreadAffine requires.
        /// </summary>
        [Dispatched]
        private void OnSolutionUpdated( object sender, EventArgs e )
        {
            this.InternalRefresh();
        }


        /// <summary>
        /// The no-aspect panel and the outer split container are shown alternately; this hides the
        /// trees.
        /// </summary>
        private void ShowNoAspectMessage()
        {
            this.splitContainer1.Visible = false;
            this.noAspectPanel.Visible = true;
        }

        /// <summary>
        /// Rebuilds both trees from the solution and restores their saved expansion and selection.
        /// If there is no solution or no aspect class, it shows the no-aspect message instead.
        /// </summary>
        private void InternalRefresh()
        {
            TraceUtility.TraceInformation( "Refreshing the aspect browser." );

            // Solution updates can still arrive after the control has been disposed.
            if ( this.IsDisposed )
            {
                TraceUtility.TraceInformation( "Skipping refresh because the control is disposed." );
                return;
            }

            Cursor.Current = Cursors.WaitCursor;


            // Setting this flag silences the AfterSelect handlers; selection reactions are instead
            // invoked explicitly below.
            this.refreshInProgress = true;
            // Assumes the aspect panes will be shown; the no-aspect branch reverses this.
            this.splitContainer1.Visible = true;
            this.noAspectPanel.Visible = false;

            try
            {
                this.upperTreeView.BeginUpdate();
                this.lowerTreeView.BeginUpdate();

                // State is captured before the nodes are cleared, so expansion and selection
                // survive the rebuild.
                object state = this.upperTreeView.SaveState();
                object bottomState = this.lowerTreeView.SaveState();

                this.upperTreeView.Nodes.Clear();
                this.lowerTreeView.Nodes.Clear();

                bool visiblePanel = false;
                if ( this.solution != null )
                {
                    // Zero aspect classes is treated the same as a null solution: the no-aspect
                    // message is shown.
                    if ( this.solution.AspectClasses.Count > 0 )
                    {
                        visiblePanel = true;
                        this.PopulateUpperTreeView( this.solution.AspectClasses );
                        this.upperTreeView.Sort();
                    }
                }
                else
                {
                    TraceUtility.TraceInformation( "Nothing updated: solution is null." );
                }

                if ( !visiblePanel )
                {
                    this.ShowNoAspectMessage();
                    // Returning inside the try still runs the finally block, so both trees leave
                    // update mode.
                    return;
                }

                // Closes the first update batch; a second batch is opened for restoring state and
                // is closed by the finally block.
                this.upperTreeView.EndUpdate();
                this.lowerTreeView.EndUpdate();

                // Update the tree view states for the new selection.
                this.upperTreeView.BeginUpdate();
                this.lowerTreeView.BeginUpdate();

                this.upperTreeView.LoadState( state );
                // The upper selection is restored first because OnUpperTreeNodeSelected clears and
                // refills the lower tree; restoring the lower state earlier would apply it to a
                // tree that is about to be emptied.
                this.OnUpperTreeNodeSelected( (CodeTreeNode) this.upperTreeView.SelectedNode );

                // Retain the state if the node is selected, otherwise, autoexpand.
                this.lowerTreeView.LoadState( bottomState );
                // Passes false because both trees are already inside BeginUpdate here.
                this.OnLowerTreeNodeSelected( (CodeTreeNode) this.lowerTreeView.SelectedNode, false );
                this.lowerTreeView.AutoExpand();
                this.upperTreeView.AutoExpand();
            }
            finally
            {
                this.upperTreeView.EndUpdate();
                this.lowerTreeView.EndUpdate();
            }

            this.refreshInProgress = false;
            Cursor.Current = Cursors.Default;

            TraceUtility.TraceInformation( "Refreshing the aspect browser: finished" );
        }

        /// <summary>
        /// Adds one upper-tree node per aspect class. GetNode is called only for its effect, and
        /// its result is discarded.
        /// </summary>
        private void PopulateUpperTreeView( AspectClassInfoCollection aspects )
        {
            this.lowerBrowserPanel.Visible = true;
            this.messagePanel.Visible = false;

            foreach ( AspectClassInfo aspect in aspects )
            {
                this.upperTreeView.GetNode( aspect.AspectClassDeclaration );
            }

            if ( this.showDetails )
            {
                this.upperTreeView.VisitNodes( ColorizeUpperTreeNode );
            }
        }

        static private void ColorizeUpperTreeNode( CodeTreeNode node )
        {
        }

        /// <summary>
        /// Handles the Click event on treeTop.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void treeTop_MouseClick( object sender, MouseEventArgs e )
        {
            // A right-click first selects the node under the pointer, so the context menu commands
            // act on that node. A click on empty space leaves nothing selected and shows no menu.
            if ( e.Button == MouseButtons.Right )
            {
                this.upperTreeView.SelectedNode = this.upperTreeView.GetNodeAt( e.Location );
                if ( this.upperTreeView.SelectedNode != null )
                {
                    // Setting SelectedNode may already have raised AfterSelect and updated
                    // selectedNode; the equality check in UpdateSelectedNode prevents a second
                    // notification.
                    this.UpdateSelectedNode( this.upperTreeView.SelectedNode );

                    this.ideService.ShowContextMenu( ContextMenuId.AspectBrowserUpperPane, Control.MousePosition );
                }
            }
        }

        /// <summary>
        /// Raises SelectionChanged only when the shared selectedNode actually changes, for example
        /// when a right-click targets the node that is already selected in the other tree.
        /// </summary>
        private void UpdateSelectedNode( TreeNode selectedNode )
        {
            CodeTreeNode typedSelectedNode = (CodeTreeNode) selectedNode;
            if ( this.selectedNode != typedSelectedNode )
            {
                this.selectedNode = typedSelectedNode;
                this.OnSelectionChanged();
            }
        }


        private void treeBottom_MouseClick( object sender, MouseEventArgs e )
        {
            if ( e.Button == MouseButtons.Right )
            {
                this.lowerTreeView.SelectedNode = this.lowerTreeView.GetNodeAt( e.Location );
                if ( this.lowerTreeView.SelectedNode != null )
                {
                    this.UpdateSelectedNode( this.lowerTreeView.SelectedNode );
                    this.ideService.ShowContextMenu( ContextMenuId.AspectBrowserLowerPane, Control.MousePosition );
                }
            }
        }

        /// <summary>
        /// Raised when the selection changes in either tree; it is not raised for selection changes
        /// made while a refresh is running.
        /// </summary>
        public event Action SelectionChanged;

        protected virtual void OnSelectionChanged()
        {
            this.SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Handles the AfterSelect event on treeTop.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void treeTop_AfterSelect( object sender, TreeViewEventArgs e )
        {
            // Selection changes made by Clear and LoadState during a refresh are handled by
            // InternalRefresh itself.
            if ( this.refreshInProgress )
            {
                return;
            }

            this.selectedNode = (CodeTreeNode) this.upperTreeView.SelectedNode;

            // The lower tree's expansion is saved before it is rebuilt for the new aspect, then
            // reapplied after AutoExpand.
            object state = this.lowerTreeView.SaveState();
            this.lowerTreeView.BeginUpdate();
            this.OnUpperTreeNodeSelected( this.selectedNode );
            this.lowerTreeView.EndUpdate();
            this.lowerTreeView.BeginUpdate();
            this.lowerTreeView.AutoExpand();
            this.lowerTreeView.LoadState( state );
            this.lowerTreeView.EndUpdate();

            this.OnSelectionChanged();
        }

        /// <summary>
        /// Records feature usage, then asks the navigation service to open the declaration, with no
        /// way to cancel.
        /// </summary>
        private System.Threading.Tasks.Task NavigateTo( DeclarationInfo declaration )
        {
            MetricsUtilities.ReportFeatureUsage( "PostSharpExplorer.GoToDeclaration" );
            return this.codeLocationService.GoToDeclarationAsync( declaration, System.Threading.CancellationToken.None );
        }



        /// <summary>
        /// Handles the DoubleClick event of the treeTop control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private async void treeTop_DoubleClick( object sender, EventArgs e )
        {
            CodeTreeNode node = (CodeTreeNode) this.upperTreeView.SelectedNode;
            if ( node != null && node.Declaration != null )
            {
                await this.NavigateTo( node.Declaration );
            }
        }

        /// <summary>
        /// Handles the DoubleClick event of the treeBottom control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private async void treeBottom_DoubleClick( object sender, EventArgs e )
        {
            CodeTreeNode node = (CodeTreeNode) this.lowerTreeView.SelectedNode;
            if ( node != null && node.Declaration != null )
            {
                await this.NavigateTo( node.Declaration );
            }
        }

        /// <summary>
        /// Clears and refills the lower tree with the code touched by the aspect selected in the
        /// upper tree, and records each instance, target and join point in the Effects list of the
        /// node it applies to.
        /// </summary>
        private void OnUpperTreeNodeSelected( CodeTreeNode node )
        {
            this.messagePanel.Visible = false;
            this.lowerBrowserPanel.Visible = true;
            this.lowerTreeView.Nodes.Clear();

            // Only nodes whose declaration is a type are aspect classes; other nodes, and a null
            // selection, leave the lower tree empty.
            if ( node == null || node.Declaration == null || node.Declaration.Kind != DeclarationKind.Type )
            {
                return;
            }

            // The aspect is looked up from the upper tree's current selection rather than from the
            // node parameter; both callers pass that same selected node.
            DeclarationInfo aspectDeclaration = this.SelectedAspect;
            if ( aspectDeclaration != null )
            {
                AspectClassInfo aspect = this.solution.AspectClasses[aspectDeclaration];
                if ( aspect != null )
                {
                    foreach ( AspectInstanceInfo instance in aspect.Instances )
                    {
                        CodeTreeNode instanceCodeTreeNode = this.lowerTreeView.GetNode( instance.DefinedOn );
                        // An instance on class C that targets method M, with a join point on M,
                        // puts the instance on C's node and puts both the target and the join
                        // point on M's node.
                        instanceCodeTreeNode?.Effects.Add( instance );

                        foreach ( AspectTargetInfo target in instance.Targets )
                        {
                            CodeTreeNode targetCodeTreeNode;
                          
                            // When the target is the declaration the instance sits on, that node
                            // is reused instead of being looked up again; join points below follow
                            // the same rule.
                            if ( !target.TargetDeclaration.Equals( instance.DefinedOn ) )
                            {
                                targetCodeTreeNode = this.lowerTreeView.GetNode( target.TargetDeclaration );
                            }
                            else
                            {
                                targetCodeTreeNode = instanceCodeTreeNode;
                            }

                            targetCodeTreeNode.Effects.Add( target );

                            foreach ( JoinPointInfo joinPoint in target.JoinPoints )
                            {
                                CodeTreeNode joinPointCodeTreeNode;
                              
                                if ( !joinPoint.TargetDeclaration.Equals( target.TargetDeclaration ) )
                                {
                                    joinPointCodeTreeNode = this.lowerTreeView.GetNode( joinPoint.TargetDeclaration );
                                }
                                else
                                {
                                    joinPointCodeTreeNode = targetCodeTreeNode;
                                }

                                joinPointCodeTreeNode.Effects.Add( joinPoint );
                               
                            }
                        }
                    }
                }
            }

            // Sorting happens once, after every node has been added.
            this.lowerTreeView.Sort();

            // Update the right pane.
            this.modificationsListBox.Items.Clear();
        }

        /// <summary>
        /// Handles the AfterSelect event on treeBottom.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void treeBottom_AfterSelect( object sender, TreeViewEventArgs e )
        {
            if ( this.refreshInProgress )
            {
                return;
            }

            this.selectedNode = (CodeTreeNode) this.lowerTreeView.SelectedNode;
            // Passes true because the trees are not in update mode here, so this call opens and
            // closes the batch itself.
            this.OnLowerTreeNodeSelected( this.selectedNode, true );

            this.OnSelectionChanged();
        }

        /// <summary>
        /// Called whenever the selection in the lower tree view changes, to update the details and colorization.
        /// </summary>
        /// <param name="node">Selected node.</param>
        /// <param name="beginUpdate">Indicates if both tree views should be put in "multiple update" mode, or whether this has already been done.</param>
        private void OnLowerTreeNodeSelected( CodeTreeNode node, bool beginUpdate )
        {
            // Highlighting happens only when ShowDetails is on; the enhancement list below is
            // refreshed either way.
            if ( this.showDetails )
            {
                if ( beginUpdate )
                {
                    this.upperTreeView.BeginUpdate();
                    this.lowerTreeView.BeginUpdate();
                }
                try
                {
                    // Earlier highlights are cleared first so only the effects of the new
                    // selection remain painted.
                    this.upperTreeView.ResetNodeHighlighting();
                    this.lowerTreeView.ResetNodeHighlighting();

                    if ( node != null )
                    {                        
                        foreach ( object effect in node.Effects )
                        {
                            AspectTargetInfo target;
                            AspectInstanceInfo instance;

                            // Each entry in Effects is one of three kinds, and each kind is
                            // painted by its own routine; an instance cascades to its targets and
                            // a target cascades to its join points.
                            if ( ( instance = effect as AspectInstanceInfo ) != null )
                                ColorizeAspectInstance( instance );
                            else if ( ( target = effect as AspectTargetInfo ) != null )
                                ColorizeAspectTarget( target );
                            else
                            {
                                JoinPointInfo joinPoint;
                                if ( ( joinPoint = effect as JoinPointInfo ) != null )
                                    ColorizeJoinPoint( joinPoint );
                            }
                        }
                    }
                }
                finally
                {
                    if ( beginUpdate )
                    {
                        this.upperTreeView.EndUpdate();
                        this.lowerTreeView.EndUpdate();
                    }
                }
            }

            // Update the list of modifications.
            this.modificationsListBox.BeginUpdate();
            try
            {
                this.modificationsListBox.Items.Clear();
                // Enhancements are listed only when an aspect is selected in the upper tree.
                CodeTreeNode aspectNode = (CodeTreeNode) this.upperTreeView.SelectedNode;
                if ( aspectNode != null )
                {
                    DeclarationInfo aspectDeclaration = aspectNode.Declaration;

                    if ( node != null && aspectNode != null )
                    {
                        foreach ( object effect in node.Effects )
                        {
                            JoinPointInfo joinPoint;
                            // Only join points that belong to the selected aspect class are
                            // listed, so a node touched by several aspects shows just the current
                            // one's descriptions.
                            if ( ( joinPoint = effect as JoinPointInfo ) != null && joinPoint.AspectClass.AspectClassDeclaration.Equals( aspectDeclaration ) )
                            {
                                this.modificationsListBox.Items.Add( joinPoint.Description );
                            }
                        }

                        // The finally block still ends the list box update after this early
                        // return.
                        return;
                    }
                }
            }
            finally
            {
                this.modificationsListBox.EndUpdate();
            }
        }

        /// <summary>
        /// Paints the upper and lower nodes to show a join point.
        /// </summary>
        /// <param name="joinPoint">Affected join point.</param>
        private void ColorizeJoinPoint( JoinPointInfo joinPoint )
        {
            this.lowerTreeView.HighlightNode( joinPoint.TargetDeclaration );
            // The advice declaration is highlighted in the upper tree, marking which advice of the
            // aspect produced this join point.
            this.upperTreeView.HighlightNode( joinPoint.Advice.AdviceDeclaration );
        }

        /// <summary>
        /// Paints the upper and lower nodes to show the effects of an <see cref="AspectTargetInfo"/>.
        /// </summary>
        /// <param name="target">A <see cref="AspectTargetInfo"/>.</param>
        private void ColorizeAspectTarget( AspectTargetInfo target )
        {
            // The target node is highlighted even when it has no join points.
            this.lowerTreeView.HighlightNode( target.TargetDeclaration );

            foreach ( JoinPointInfo joinPoint in target.JoinPoints )
            {
                this.ColorizeJoinPoint( joinPoint );
            }
        }

        /// <summary>
        /// Paints the upper and lower nodes to show the effects of an <see cref="AspectInstanceInfo"/>.
        /// </summary>
        /// <param name="instance">A <see cref="AspectInstanceInfo"/>.</param>
        private void ColorizeAspectInstance( AspectInstanceInfo instance )
        {
            // The node the instance is defined on is highlighted in addition to every node its
            // targets reach.
            this.lowerTreeView.HighlightNode( instance.DefinedOn );

            foreach ( AspectTargetInfo target in instance.Targets )
            {
                this.ColorizeAspectTarget( target );
            }
        }

        #endregion

        #region News message

        private void linkLabel_Click( object sender, EventArgs e )
        {
            // Opens the edition comparison page and tags the request with this tool window's name.
            PostSharp.Settings.WebBrowser.OpenUrl( Links.CompareEditions, "AspectBrowser", null );
        }

        #endregion

        /// <summary>Clean up any resources being used.</summary>
        protected override void Dispose( bool disposing )
        {
            // The container owns components created with it, such as the designer image list, and
            // disposing it releases them.
            if ( disposing && this.components != null )
            {
                this.components.Dispose();
            }

            base.Dispose( disposing );
        }


        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode( "Node1" );
            System.Windows.Forms.TreeNode treeNode2 = new System.Windows.Forms.TreeNode( "Node0", new System.Windows.Forms.TreeNode[] {
                                                                                                                                           treeNode1
                                                                                                                                       } );
            System.Windows.Forms.TreeNode treeNode3 = new System.Windows.Forms.TreeNode( "Node1" );
            System.Windows.Forms.TreeNode treeNode4 = new System.Windows.Forms.TreeNode( "Node0", new System.Windows.Forms.TreeNode[] {
                                                                                                                                           treeNode3
                                                                                                                                       } );
            this.label1 = new System.Windows.Forms.Label();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.label2 = new System.Windows.Forms.Label();
            this.lowerBrowserPanel = new System.Windows.Forms.Panel();
            this.messagePanel = new System.Windows.Forms.Panel();
            this.linkLabel = new System.Windows.Forms.LinkLabel();
            this.messageLabel = new System.Windows.Forms.Label();
            this.modificationsLabel = new System.Windows.Forms.Label();           
            this.modificationsListBox = new System.Windows.Forms.ListBox();
            this.commonImageList = new System.Windows.Forms.ImageList( this.components );
            this.noAspectPanel = new System.Windows.Forms.Panel();
            this.noAspectLabel = new System.Windows.Forms.Label();
            this.upperTreeView = new CodeTreeView();
            this.lowerTreeView = new CodeTreeView();
            ( (System.ComponentModel.ISupportInitialize) ( this.splitContainer1 ) ).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ( (System.ComponentModel.ISupportInitialize) ( this.splitContainer2 ) ).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.lowerBrowserPanel.SuspendLayout();
            this.messagePanel.SuspendLayout();
            this.noAspectPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte) ( 0 ) ) );
            this.label1.Location = new System.Drawing.Point( 3, 8 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 91, 13 );
            this.label1.TabIndex = 1;
            this.label1.Text = "Affected code:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                                                                                     | System.Windows.Forms.AnchorStyles.Left )
                                                                                   | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.splitContainer1.Cursor = System.Windows.Forms.Cursors.Default;
            this.splitContainer1.Location = new System.Drawing.Point( 0, 0 );
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add( this.splitContainer2 );
            this.splitContainer1.Panel1MinSize = 0;
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add( this.modificationsLabel );            
            this.splitContainer1.Panel2.Controls.Add( this.modificationsListBox );
            this.splitContainer1.Panel2MinSize = 0;
            this.splitContainer1.Size = new System.Drawing.Size( 323, 780 );
            this.splitContainer1.SplitterDistance = 552;
            this.splitContainer1.TabIndex = 3;
            // 
            // splitContainer2
            // 
            this.splitContainer2.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                                                                                     | System.Windows.Forms.AnchorStyles.Left )
                                                                                   | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.splitContainer2.Cursor = System.Windows.Forms.Cursors.Default;
            this.splitContainer2.Location = new System.Drawing.Point( 0, 0 );
            this.splitContainer2.Name = "splitContainer2";
            this.splitContainer2.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer2.Panel1
            // 
            this.splitContainer2.Panel1.Controls.Add( this.label2 );
            this.splitContainer2.Panel1.Controls.Add( this.upperTreeView );
            this.splitContainer2.Panel1MinSize = 0;
            // 
            // splitContainer2.Panel2
            // 
            this.splitContainer2.Panel2.Controls.Add( this.lowerBrowserPanel );
            this.splitContainer2.Panel2.Controls.Add( this.messagePanel );
            this.splitContainer2.Panel2MinSize = 0;
            this.splitContainer2.Size = new System.Drawing.Size( 323, 780 );
            this.splitContainer2.SplitterDistance = 310;
            this.splitContainer2.TabIndex = 3;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte) ( 0 ) ) );
            this.label2.Location = new System.Drawing.Point( 3, 8 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 118, 13 );
            this.label2.TabIndex = 1;
            this.label2.Text = "Aspects in solution:";
            // 
            // lowerBrowserPanel
            // 
            this.lowerBrowserPanel.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                                                                                        | System.Windows.Forms.AnchorStyles.Left )
                                                                                      | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.lowerBrowserPanel.Controls.Add( this.label1 );
            this.lowerBrowserPanel.Controls.Add( this.lowerTreeView );
            this.lowerBrowserPanel.Location = new System.Drawing.Point( 0, 0 );
            this.lowerBrowserPanel.Name = "lowerBrowserPanel";
            this.lowerBrowserPanel.Size = new System.Drawing.Size( 496, 949 );
            this.lowerBrowserPanel.TabIndex = 3;
            // 
            // messagePanel
            // 
            this.messagePanel.Controls.Add( this.linkLabel );
            this.messagePanel.Controls.Add( this.messageLabel );
            this.messagePanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.messagePanel.Location = new System.Drawing.Point( 0, 0 );
            this.messagePanel.Name = "messagePanel";
            this.messagePanel.Size = new System.Drawing.Size( 323, 466 );
            this.messagePanel.TabIndex = 3;
            this.messagePanel.Visible = false;
            // 
            // linkLabel
            // 
            this.linkLabel.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
                                                                            | System.Windows.Forms.AnchorStyles.Right ) );
            this.linkLabel.Location = new System.Drawing.Point( 6, 150 );
            this.linkLabel.Name = "linkLabel";
            this.linkLabel.Size = new System.Drawing.Size( 314, 56 );
            this.linkLabel.TabIndex = 1;
            this.linkLabel.TabStop = true;
            this.linkLabel.Text = "(Hyperlink)";
            this.linkLabel.Click += this.linkLabel_Click;
            // 
            // messageLabel
            // 
            this.messageLabel.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
                                                                               | System.Windows.Forms.AnchorStyles.Right ) );
            this.messageLabel.Location = new System.Drawing.Point( 3, 8 );
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size( 317, 120 );
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "(Text)";
            // 
            // modificationsLabel
            // 
            this.modificationsLabel.AutoSize = true;
            this.modificationsLabel.Font = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ( (byte) ( 0 ) ) );
            this.modificationsLabel.Location = new System.Drawing.Point( 3, 8 );
            this.modificationsLabel.Name = "modificationsLabel";
            this.modificationsLabel.Size = new System.Drawing.Size( 94, 13 );
            this.modificationsLabel.TabIndex = 0;
            this.modificationsLabel.Text = "Enhancements:";
            // 
            // modificationsListBox
            // 
            this.modificationsListBox.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                                                                                          | System.Windows.Forms.AnchorStyles.Left )
                                                                                        | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.modificationsListBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.modificationsListBox.FormattingEnabled = true;
            this.modificationsListBox.Items.AddRange( new object[] {
                                                                       "Item1",
                                                                       "Item2"
                                                                   } );
            this.modificationsListBox.Location = new System.Drawing.Point( 5, 30 );
            this.modificationsListBox.Margin = new System.Windows.Forms.Padding( 0 );
            this.modificationsListBox.Name = "modificationsListBox";
            this.modificationsListBox.SelectionMode = System.Windows.Forms.SelectionMode.None;
            this.modificationsListBox.Size = new System.Drawing.Size( 323, 208 );
            this.modificationsListBox.TabIndex = 3;
            // 
            // commonImageList
            // 
            this.commonImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.commonImageList.ImageSize = new System.Drawing.Size( 16, 16 );
            this.commonImageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // noAspectPanel
            // 
            this.noAspectPanel.Controls.Add( this.noAspectLabel );
            this.noAspectPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.noAspectPanel.Location = new System.Drawing.Point( 0, 0 );
            this.noAspectPanel.Name = "noAspectPanel";
            this.noAspectPanel.Size = new System.Drawing.Size( 323, 780 );
            this.noAspectPanel.TabIndex = 1;
            // 
            // noAspectLabel
            // 
            this.noAspectLabel.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left )
                                                                                | System.Windows.Forms.AnchorStyles.Right ) );
            this.noAspectLabel.Location = new System.Drawing.Point( 9, 13 );
            this.noAspectLabel.Name = "noAspectLabel";
            this.noAspectLabel.Size = new System.Drawing.Size( 302, 373 );
            this.noAspectLabel.TabIndex = 0;
            this.noAspectLabel.Text = "There is no aspect in the current solution, or the solution has not yet been built." +
                                      "";
            // 
            // upperTreeView
            // 
            this.upperTreeView.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                                                                                    | System.Windows.Forms.AnchorStyles.Left )
                                                                                  | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.upperTreeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.upperTreeView.Grouping = PostSharp.VisualStudio.Services.Configuration.CodeGrouping.None;
            this.upperTreeView.HideSelection = false;
            this.upperTreeView.Location = new System.Drawing.Point( 3, 30 );
            this.upperTreeView.Margin = new System.Windows.Forms.Padding( 0 );
            this.upperTreeView.Name = "upperTreeView";
            treeNode1.Name = "Node1";
            treeNode1.Text = "Node1";
            treeNode2.Name = "Node0";
            treeNode2.Text = "Node0";
            this.upperTreeView.Nodes.AddRange( new System.Windows.Forms.TreeNode[] {
                                                                                       treeNode2
                                                                                   } );
            this.upperTreeView.PathSeparator = ".";
            this.upperTreeView.ShowNodeToolTips = true;
            this.upperTreeView.Size = new System.Drawing.Size( 320, 233 );
            this.upperTreeView.Sorted = true;
            this.upperTreeView.SortOrder = PostSharp.VisualStudio.Services.Configuration.CodeSortOrder.Alphabetically;
            this.upperTreeView.TabIndex = 0;
            this.upperTreeView.AfterSelect += this.treeTop_AfterSelect;
            this.upperTreeView.DoubleClick += this.treeTop_DoubleClick;
            this.upperTreeView.MouseClick += this.treeTop_MouseClick;
            // 
            // lowerTreeView
            // 
            this.lowerTreeView.Anchor = ( (System.Windows.Forms.AnchorStyles) ( ( ( ( System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom )
                                                                                    | System.Windows.Forms.AnchorStyles.Left )
                                                                                  | System.Windows.Forms.AnchorStyles.Right ) ) );
            this.lowerTreeView.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.lowerTreeView.Grouping = PostSharp.VisualStudio.Services.Configuration.CodeGrouping.None;
            this.lowerTreeView.HideSelection = false;
            this.lowerTreeView.Location = new System.Drawing.Point( 3, 30 );
            this.lowerTreeView.Margin = new System.Windows.Forms.Padding( 0 );
            this.lowerTreeView.Name = "lowerTreeView";
            treeNode3.Name = "Node1";
            treeNode3.Text = "Node1";
            treeNode4.Name = "Node0";
            treeNode4.Text = "Node0";
            this.lowerTreeView.Nodes.AddRange( new System.Windows.Forms.TreeNode[] {
                                                                                       treeNode4
                                                                                   } );
            this.lowerTreeView.PathSeparator = ".";
            this.lowerTreeView.ShowNodeToolTips = true;
            this.lowerTreeView.Size = new System.Drawing.Size( 320, 230 );
            this.lowerTreeView.Sorted = true;
            this.lowerTreeView.SortOrder = PostSharp.VisualStudio.Services.Configuration.CodeSortOrder.Alphabetically;
            this.lowerTreeView.TabIndex = 2;
            this.lowerTreeView.AfterSelect += this.treeBottom_AfterSelect;
            this.lowerTreeView.DoubleClick += this.treeBottom_DoubleClick;
            this.lowerTreeView.MouseClick += this.treeBottom_MouseClick;
            // 
            // AspectExplorerControl
            // 
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add( this.splitContainer1 );
            this.Controls.Add( this.noAspectPanel );
            this.Name = "AspectExplorerControl";
            this.Size = new System.Drawing.Size( 323, 780 );
            this.splitContainer1.Panel1.ResumeLayout( false );
            this.splitContainer1.Panel2.ResumeLayout( false );
            this.splitContainer1.Panel2.PerformLayout();
            ( (System.ComponentModel.ISupportInitialize) ( this.splitContainer1 ) ).EndInit();
            this.splitContainer1.ResumeLayout( false );
            this.splitContainer2.Panel1.ResumeLayout( false );
            this.splitContainer2.Panel1.PerformLayout();
            this.splitContainer2.Panel2.ResumeLayout( false );
            ( (System.ComponentModel.ISupportInitialize) ( this.splitContainer2 ) ).EndInit();
            this.splitContainer2.ResumeLayout( false );
            this.lowerBrowserPanel.ResumeLayout( false );
            this.lowerBrowserPanel.PerformLayout();
            this.messagePanel.ResumeLayout( false );
            this.noAspectPanel.ResumeLayout( false );
            this.ResumeLayout( false );
        }

        #endregion

        /// <summary>
        /// Container that owns the components created with it; it is also passed to the theme
        /// service when the image list is built.
        /// </summary>
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Tree of aspect classes; its selection drives what the lower tree shows.
        /// </summary>
        private CodeTreeView upperTreeView;
        private System.Windows.Forms.Label label1;
        /// <summary>
        /// Tree of code affected by the selected aspect; each of its nodes holds an Effects list.
        /// </summary>
        private CodeTreeView lowerTreeView;
        /// <summary>
        /// Separates the two trees, held in Panel1 through splitContainer2, from the enhancement
        /// list in Panel2.
        /// </summary>
        private System.Windows.Forms.SplitContainer splitContainer1;
        /// <summary>
        /// Separates the upper tree from the panel that holds the lower tree.
        /// </summary>
        private System.Windows.Forms.SplitContainer splitContainer2;
        private System.Windows.Forms.ImageList commonImageList;

        /// <summary>
        /// Shares its pane with messagePanel; selection handling shows this panel and hides the
        /// message.
        /// </summary>
        private System.Windows.Forms.Panel lowerBrowserPanel;
        private System.Windows.Forms.Panel messagePanel;
        private System.Windows.Forms.LinkLabel linkLabel;
        private System.Windows.Forms.Label messageLabel;
        /// <summary>
        /// Fills the whole control and is shown only when splitContainer1 is hidden.
        /// </summary>
        private System.Windows.Forms.Panel noAspectPanel;
        private System.Windows.Forms.Label noAspectLabel;

        private System.Windows.Forms.Label modificationsLabel;
        /// <summary>
        /// Read-only list of join point descriptions, with selection disabled; it is cleared
        /// whenever the lower tree is rebuilt.
        /// </summary>
        private System.Windows.Forms.ListBox modificationsListBox;
        private System.Windows.Forms.Label label2;
    }
}

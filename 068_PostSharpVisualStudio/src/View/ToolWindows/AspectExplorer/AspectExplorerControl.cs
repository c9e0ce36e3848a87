/*
 * Shows which aspects exist in the current solution and which code they affect, as two linked tree
 * views in a Visual Studio tool window. The upper tree is built from the solution's aspect classes
 * and, in details mode, their advices. Selecting a type there fills the lower tree with that
 * aspect's instances, targets and join points. Selecting in either tree highlights related nodes
 * in both and raises SelectionChanged. Theme colors, icons and options are applied only once the
 * global service provider calls back, and every rebuild goes through InternalRefresh on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Aspects.Advices;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Diagnostics;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;
using PostSharp.HQ;

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    public class AspectExplorerControl : UserControl
    {
        // Color identifiers passed to IVsUIShell2.GetVSSysColorEx.
        private const int EnvironmentBackgroundColorId = -97;
        private const int EnvironmentForegroundColorId = -106;
        private const int SplitterColorId = -13;

        /// <summary>
        /// Source of the aspect data. The setter keeps exactly one Updated subscription on
        /// whichever solution is current.
        /// </summary>
        private SolutionInfo solution;
        /// <summary>
        /// Node last picked by the user in either tree. Both AfterSelect handlers overwrite it, so
        /// SelectedDeclaration reports whichever tree was clicked most recently.
        /// </summary>
        private CodeTreeNode selectedNode;
        private bool showDetails;
        /// <summary>
        /// True while InternalRefresh rebuilds and restores the trees. The AfterSelect handlers
        /// return early while it is set, so LoadState does not trigger a second rebuild.
        /// </summary>
        private bool refreshInProgress;

        /// <summary>
        /// These imports are filled by SatisfyImportsOnce in OnServiceProviderInitialized and stay
        /// null until that callback has run.
        /// </summary>
        [Import]
        private IOptionsService optionsService;
        [Import]
        private IGoToDeclarationService codeLocationService;
        [Import]
        private IIdeService ideService;
        [Import( typeof(SVsServiceProvider) )]
        private IServiceProvider serviceProvider;
        /// <summary>
        /// Obtained in OnServiceProviderInitialized. GetColor fails if it is called before that.
        /// </summary>
        private IVsUIShell2 shell;

        private System.ComponentModel.IContainer components;
        private CodeTreeView upperTreeView;
        private Label label1;
        private CodeTreeView lowerTreeView;
        private SplitContainer splitContainer;
        private ImageList commonImageList;
        private Panel lowerBrowserPanel;
        private Panel messagePanel;
        private LinkLabel linkLabel;
        private Label messageLabel;
        private Panel noAspectPanel;
        private Label noAspectLabel;

        /// <summary>
        /// The constructor only builds the layout. Theming, icons and options wait for the service
        /// provider callback, because the imported services are not available yet.
        /// </summary>
        public AspectExplorerControl()
        {
            InitializeComponent();

            GlobalServiceProvider.AddInitializeAction( OnServiceProviderInitialized );
        }

        /// <summary>
        /// GetVSSysColorEx returns a Win32 COLORREF in a uint. It is reinterpreted as an int so
        /// ColorTranslator.FromWin32 can turn it into a Color.
        /// </summary>
        private Color GetColor( __VSSYSCOLOREX colorComponent )
        {
            uint vsColor;
            shell.GetVSSysColorEx( (int) colorComponent, out vsColor );
            return ColorTranslator.FromWin32( ( int ) vsColor );
        }

        /// <summary>
        /// Imports must be satisfied first, because optionsService and serviceProvider are read on
        /// the next lines.
        /// </summary>
        private void OnServiceProviderInitialized( System.ComponentModel.Composition.ICompositionService compositionService )
        {
            compositionService.SatisfyImportsOnce( this );
            this.optionsService.AspectExplorerOptions.Changed += this.OnOptionsChanged;

            this.shell = (IVsUIShell2) this.serviceProvider.GetService( typeof( SVsUIShell ) );

            Color normalBgColor = this.GetColor( (__VSSYSCOLOREX) EnvironmentBackgroundColorId );
            Color normalFgColor = this.GetColor( (__VSSYSCOLOREX) EnvironmentForegroundColorId );
            Color splitterColor = this.GetColor( (__VSSYSCOLOREX) SplitterColorId );

            this.BackColor = normalBgColor;
            // Only direct children are recolored here, which are splitContainer and noAspectPanel.
            // The tree views sit inside nested panels, so they are set explicitly below.
            foreach ( Control child in this.Controls )
            {
                child.BackColor = normalBgColor;
                child.ForeColor = normalFgColor;
            }

            this.lowerTreeView.BackColor = normalBgColor;
            this.lowerTreeView.ForeColor = normalFgColor;

            this.upperTreeView.BackColor = normalBgColor;
            this.upperTreeView.ForeColor = normalFgColor;

            this.splitContainer.BackColor = splitterColor;
            this.lowerBrowserPanel.BackColor = splitterColor;

            // A background counts as light when any channel reaches 50. For example (30, 30, 30)
            // gives a dark image list, while (30, 30, 60) counts as light because blue is at least
            // 50.
            bool lightTheme = normalBgColor.R >= 50 || normalBgColor.G >= 50 || normalBgColor.B >= 50;

            this.upperTreeView.ImageList = IconUtils.GetGlobalImageList( this.components, lightTheme );
            this.upperTreeView.ImageIndex = 0;

            this.lowerTreeView.ImageList = IconUtils.GetGlobalImageList( this.components, lightTheme );
            this.lowerTreeView.ImageIndex = 0;

            // Initial sync with the stored options. This refreshes only if they differ from the
            // designer defaults (Alphabetically, no grouping, details off).
            OnOptionsChanged( null, null );
        }

        /// <summary>
        /// Copies sort order, grouping and the details flag from the options into the trees. It
        /// refreshes only when at least one of them actually changed, so saving unchanged options
        /// causes no rebuild.
        /// </summary>
        private void OnOptionsChanged( object sender, EventArgs e )
        {
            IAspectExplorerOptions options = this.optionsService.AspectExplorerOptions;

            bool mustRefresh = false;

            if ( this.upperTreeView.SortOrder != options.UpperPanelSortOrder || this.upperTreeView.Grouping != options.UpperPanelGrouping )
            {
                this.upperTreeView.SortOrder = options.UpperPanelSortOrder;
                this.upperTreeView.Grouping = options.UpperPanelGrouping;

                mustRefresh = true;
            }

            if ( this.lowerTreeView.SortOrder != options.LowerPanelSortOrder || this.lowerTreeView.Grouping != options.LowerPanelGrouping )
            {
                this.lowerTreeView.SortOrder = options.LowerPanelSortOrder;
                this.lowerTreeView.Grouping = options.LowerPanelGrouping;
                mustRefresh = true;
            }

            if ( this.showDetails != options.ShowDetails )
            {
                this.showDetails = options.ShowDetails;
                mustRefresh = true;
            }

            if ( mustRefresh )
            {
                this.InternalRefresh();
            }
        }

        /// <summary>
        /// Comes from selectedNode, so it can come from either tree. It is null when nothing has
        /// been picked or the node has no declaration.
        /// </summary>
        public DeclarationInfo SelectedDeclaration
        {
            get
            {
                return this.selectedNode == null ? null : this.selectedNode.Declaration;
            }
        }

        internal CodeTreeNode SelectedNode
        {
            get { return this.selectedNode; }
        }

        /// <summary>
        /// Handles mnemonic keys, except space, here so shortcuts work even when no containing form
        /// routes them. Anything else goes to the base handling.
        /// </summary>
        [UIPermission( SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows )]
        protected override bool ProcessDialogChar( char charCode )
        {
            // If we're the top-level form or control, we need to do the mnemonic handling
            if ( ( charCode != ' ' ) && this.ProcessMnemonic( charCode ) )
            {
                return true;
            }
            return base.ProcessDialogChar( charCode );
        }

        protected override bool CanEnableIme
        {
            get { return true; }
        }

        public SolutionInfo Solution
        {
            get
            {
                return this.solution;
            }

            // The handler is moved from the old solution to the new one, so only the current
            // solution's updates refresh this control. The refresh runs even for null, which ends
            // in the "no aspect" message.
            set
            {
                if ( this.solution != null )
                {
                    this.solution.Updated -= this.ExternalRefresh;
                }

                this.solution = value;

                if ( this.solution != null )
                {
                    TraceUtility.TraceInformation( "AspectExplorerControl now has a Solution!" );

                    this.solution.Updated += this.ExternalRefresh;
                }
                else
                {
                    TraceUtility.TraceWarning( "AspectExplorerControl: setting Solution to null!" );
                }
                
                this.InternalRefresh();
            }
        }

        /// <summary>
        /// Reads the Tag of the upper tree's selection. It is null when nothing is selected or the
        /// Tag is not an AspectClassInfo.
        /// </summary>
        internal AspectClassInfo SelectedAspect
        {
            get
            {
                if ( this.upperTreeView.SelectedNode != null )
                {
                    return this.upperTreeView.SelectedNode.Tag as AspectClassInfo;
                }
                return null;
            }
        }

        /// <summary>
        /// Only the lower tree is consulted. The cast assumes every node in it is a CodeTreeNode.
        /// </summary>
        internal DeclarationInfo SelectedJoinPoint
        {
            get
            {
                if ( this.lowerTreeView.SelectedNode != null )
                {
                    return ( (CodeTreeNode) this.lowerTreeView.SelectedNode ).Declaration;
                }
                return null;
            }
        }

        /// <summary>
        /// Handler for solution.Updated. Exceptions are reported here rather than propagated to the
        /// code that raised the event.
        /// </summary>
        private void ExternalRefresh( object sender, EventArgs e )
        {
            try
            {
                this.InternalRefresh();
            }
            catch ( Exception ex )
            {
                OnExceptionAttribute.ReportFatalSwallowedException( ex );
            }
        }

        /// <summary>
        /// When called off the UI thread, it queues the real refresh with BeginInvoke and returns
        /// before the refresh has happened. Callers must not rely on the trees being updated on
        /// return.
        /// </summary>
        private void InternalRefresh()
        {
            if ( this.InvokeRequired )
            {
                TraceUtility.TraceInformation( "BeginInvoke: InternalRefresh" );
                this.BeginInvoke( (EventHandler) this.InternalRefresh, null, EventArgs.Empty );
                return;
            }

            this.InternalRefresh( null, EventArgs.Empty );
        }

        /// <summary>
        /// The split view and the message panel fill the same area, so exactly one of them is made
        /// visible.
        /// </summary>
        private void ShowNoAspectMessage()
        {
            // Show the "no aspect" message.
            this.splitContainer.Visible = false;
            this.noAspectPanel.Visible = true;
        }

        /// <summary>
        /// Rebuild sequence: save both trees' state, clear them, fill the upper tree from the
        /// solution, sort, restore the saved state, then re-derive the lower tree from the restored
        /// upper selection.
        /// </summary>
        private void InternalRefresh( object sender, EventArgs e )
        {
            try
            {
                TraceUtility.TraceInformation( "Refreshing the aspect browser." );
                
                // A call queued by BeginInvoke can run after the control has been disposed, so it
                // is dropped here.
                if ( this.IsDisposed )
                {
                    TraceUtility.TraceInformation( "Skipping refresh because the control is disposed." );
                    return;
                }

                Cursor.Current = Cursors.WaitCursor;
                this.refreshInProgress = true;
                // Assumes aspects exist. ShowNoAspectMessage below switches back if none are
                // found.
                this.splitContainer.Visible = true;
                this.noAspectPanel.Visible = false;
                this.upperTreeView.BeginUpdate();
                this.lowerTreeView.BeginUpdate();

                // Get the state of the UI before refreshing.
                object stateUpper = this.upperTreeView.SaveState();
                object stateLower = this.lowerTreeView.SaveState();
                this.upperTreeView.Nodes.Clear();
                this.lowerTreeView.Nodes.Clear();

                bool hasAspect = false;

                if ( this.solution != null )
                {
                    IList<AspectClassInfo> aspects = this.solution.AspectClasses;
                    // A null or empty aspect list is treated the same as having no solution.
                    if ( aspects != null && aspects.Count > 0 )
                    {
                        hasAspect = true;

                        this.PopulateUpperTreeView( aspects );
                        this.upperTreeView.Sort();
                    }
                }
                else
                {
                    TraceUtility.TraceInformation( "Nothing updated: solution is null." );
                }

                if ( !hasAspect )
                {
                    this.ShowNoAspectMessage();
                }

                // We sort before we attempt to restore the state because the sort order can change the
                // meaning of Selection.

                this.upperTreeView.EndUpdate();
                // The update batch is closed and reopened, so building and sorting finish before
                // state restoration begins in a fresh batch.
                this.lowerTreeView.EndUpdate();
                this.upperTreeView.BeginUpdate();
                this.lowerTreeView.BeginUpdate();

                // Restore the tree view states.
                this.upperTreeView.LoadState( stateUpper );
                // The AfterSelect handlers are suppressed during refresh, so the upper selection
                // handler is called directly. It rebuilds the lower tree, which must exist before
                // the lower tree's own state can be restored.
                this.OnUpperTreeNodeSelected( (CodeTreeNode) this.upperTreeView.SelectedNode );

                this.lowerTreeView.LoadState( stateLower );
                this.OnLowerTreeNodeSelected( (CodeTreeNode) this.lowerTreeView.SelectedNode );

                this.lowerTreeView.AutoExpand();
            
                this.upperTreeView.AutoExpand();

                this.upperTreeView.EndUpdate();
                this.lowerTreeView.EndUpdate();
                // The flag is cleared only after both selections are restored, so later user
                // clicks are handled normally again.
                this.refreshInProgress = false;
                Cursor.Current = Cursors.Default;

                TraceUtility.TraceInformation( "Refreshing the aspect browser: finished" );
            }
            catch ( Exception ex )
            {
                OnExceptionAttribute.ReportFatalSwallowedException( ex );
            }
        }

        /// <summary>
        /// Each aspect is added as an effect on the node GetNode returns for its class declaration.
        /// In details mode, an advice declared on the aspect class itself shares that node, and any
        /// other advice goes onto its own declaration's node.
        /// </summary>
        private void PopulateUpperTreeView( IList<AspectClassInfo> aspects )
        {
            // Reset to the list view here. OnUpperTreeNodeSelected decides later whether a message
            // replaces it.
            this.lowerBrowserPanel.Visible = true;
            this.messagePanel.Visible = false;

            foreach ( AspectClassInfo aspect in aspects )
            {
                CodeTreeNode node = this.upperTreeView.GetNode( aspect.AspectClassDeclaration );
                node.Effects.Add( aspect );

                if ( this.showDetails )
                {
                    foreach ( AdviceInfo advice in aspect.Advices )
                    {
                        CodeTreeNode adviceNode = node;
                        if ( ! advice.AdviceDeclaration.Equals( aspect.AspectClassDeclaration ) )
                        {
                            adviceNode = this.upperTreeView.GetNode( advice.AdviceDeclaration );
                        }

                        adviceNode.Effects.Add( advice );
                    }
                }
            }

            if ( this.showDetails )
            {
                // Icons are tinted only in details mode. Otherwise no advice effects exist to
                // distinguish.
                this.upperTreeView.VisitNodes( ColorizeUpperTreeNode );
            }
        }

        /// <summary>
        /// Derives the icon mask from the node's effects. A node holding both an aspect class and
        /// an advice gets Red | Green. Nodes without effects keep their current mask.
        /// </summary>
        private static void ColorizeUpperTreeNode( CodeTreeNode node )
        {
            if ( node.Effects.Count > 0 )
            {
                IconMask mask = IconMask.None;

                if ( node.Effects.Exists( o => o is AspectClassInfo ) )
                {
                    mask |= IconMask.Red;
                }

                if ( node.Effects.Exists( o => o is AdviceInfo ) )
                {
                    mask |= IconMask.Green;
                }

                node.IconMask = mask;
            }
        }

        /// <summary>
        /// Details mode only. A node carrying an instance and a join point but no explicit target
        /// gets Red | Blue.
        /// </summary>
        private void ColorizeLowerTreeNode( CodeTreeNode node )
        {
            if ( node.Effects.Count > 0 && this.showDetails )
            {
                // Many aspect effects may be attached to a code element,
                // so we have to use the information of all effects to find the
                // right icon.
                bool hasInstance = node.Effects.Exists( o => o is AspectInstanceInfo );
                bool hasDeclaredTarget = node.Effects.Exists( o => o is AspectTargetInfo );
                bool hasJoinExecutionPoint = node.Effects.Exists( o => o is JoinPointInfo );

                IconMask mask = IconMask.None;

                if ( hasInstance )
                {
                    mask |= IconMask.Red;
                }

                if ( hasDeclaredTarget )
                {
                    mask |= IconMask.Green;
                }

                if ( hasJoinExecutionPoint )
                {
                    mask |= IconMask.Blue;
                }

                node.IconMask = mask;
            }
        }

        /// <summary>
        /// A right-click first selects the node under the pointer, so context-menu commands read it
        /// through SelectedAspect or SelectedNode. No menu appears when empty space is clicked.
        /// </summary>
        private void treeTop_MouseClick( object sender, MouseEventArgs e )
        {
            try
            {
                if ( e.Button == MouseButtons.Right )
                {
                    this.upperTreeView.SelectedNode = this.upperTreeView.GetNodeAt( e.Location );
                    if ( this.upperTreeView.SelectedNode != null )
                    {
                        this.ideService.ShowContextMenu( ContextMenuId.AspectBrowserUpperPane, MousePosition );
                    }
                }
            }
            catch ( Exception ex )
            {
                OnExceptionAttribute.ReportFatalSwallowedException( ex );
            }
        }

        /// <summary>
        /// Same as the upper pane, but it opens the lower pane's menu. Commands there read the
        /// clicked node through SelectedJoinPoint.
        /// </summary>
        private void treeBottom_MouseClick( object sender, MouseEventArgs e )
        {
            try
            {
                if ( e.Button == MouseButtons.Right )
                {
                    this.lowerTreeView.SelectedNode = this.lowerTreeView.GetNodeAt( e.Location );
                    if ( this.lowerTreeView.SelectedNode != null )
                    {
                        this.ideService.ShowContextMenu( ContextMenuId.AspectBrowserLowerPane, MousePosition );
                    }
                }
            }
            catch ( Exception ex )
            {
                OnExceptionAttribute.ReportFatalSwallowedException( ex );
            }
        }

        /// <summary>
        /// Raised after the user changes the selection in either tree. It is not raised while a
        /// refresh restores selections.
        /// </summary>
        public event Action SelectionChanged;

        protected virtual void OnSelectionChanged()
        {
            // Copying the delegate first keeps a concurrent unsubscribe from leaving a null
            // handler between the check and the call.
            var handler = this.SelectionChanged;
            if ( handler != null )
            {
                handler();
            }
        }

        /// <summary>
        /// Rebuilds the lower tree for the new upper selection. It keeps the lower tree's expansion
        /// and selection by saving them first and reloading them after AutoExpand.
        /// </summary>
        private void treeTop_AfterSelect( object sender, TreeViewEventArgs e )
        {
            try
            {
                if ( this.refreshInProgress )
                {
                    return;
                }

                this.selectedNode = (CodeTreeNode) this.upperTreeView.SelectedNode;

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
            catch ( Exception ex )
            {
                OnExceptionAttribute.ReportFatalSwallowedException( ex );
            }
        }

        private void NavigateTo( DeclarationInfo declaration )
        {
            this.codeLocationService.GoToDeclaration( declaration );
        }

        /// <summary>
        /// Nodes without a declaration are ignored, so double-clicking them does nothing.
        /// </summary>
        private void treeTop_DoubleClick( object sender, EventArgs e )
        {
            try
            {
                var selectedNode = (CodeTreeNode) this.upperTreeView.SelectedNode;
                if ( selectedNode != null && selectedNode.Declaration != null )
                {
                    this.NavigateTo( selectedNode.Declaration );
                }
            }
            catch ( Exception ex )
            {
                OnExceptionAttribute.ReportFatalSwallowedException( ex );
            }
        }

        private void treeBottom_DoubleClick( object sender, EventArgs e )
        {
            try
            {
                var selectedNode = (CodeTreeNode) this.lowerTreeView.SelectedNode;
                if ( selectedNode != null && selectedNode.Declaration != null )
                {
                    this.NavigateTo( selectedNode.Declaration );
                }
            }
            catch ( Exception ex )
            {
                OnExceptionAttribute.ReportFatalSwallowedException( ex );
            }
        }

        /// <summary>
        /// Does two things. In details mode it highlights the selected aspect and its advices in
        /// the upper tree. It then refills the lower tree from the node's effects when the node is
        /// a type, and shows a prompt otherwise.
        /// </summary>
        private void OnUpperTreeNodeSelected( CodeTreeNode node )
        {
            if ( this.showDetails )
            {
                this.upperTreeView.ResetNodeHighlighting();

                if ( node != null )
                {
                    foreach ( object effect in node.Effects )
                    {
                        AspectClassInfo aspect = effect as AspectClassInfo;
                        if ( aspect != null )
                        {
                            this.upperTreeView.HighlightNode( this.selectedNode );

                            foreach ( AdviceInfo advice in aspect.Advices )
                            {
                                CodeTreeNode adviceNode = this.upperTreeView.GetNode( advice.AdviceDeclaration );
                                this.upperTreeView.HighlightNode( adviceNode );
                            }
                        }
                    }
                }
            }

            // Only type declarations carry aspect classes, so any other node, or no node, shows
            // the prompt.
            if ( node == null || node.Declaration == null || node.Declaration.Kind != DeclarationKind.Type )
            {
                this.lowerBrowserPanel.Visible = false;
                this.messagePanel.Visible = true;
                this.messageLabel.Text = "Select an aspect from the list above.";
                this.linkLabel.Visible = false;
            }
            else
            {
                this.messagePanel.Visible = false;
                this.lowerBrowserPanel.Visible = true;
                this.lowerTreeView.Nodes.Clear();

                // Populate the bottom list box.
                foreach ( object effect in node.Effects )
                {
                    AspectClassInfo aspect = effect as AspectClassInfo;
                    if ( aspect != null )
                    {
                        // A limited-license aspect covers the list with an upgrade message. The
                        // tree below is still filled, only hidden.
                        if ( aspect.LimitedLicense )
                        {
                            this.lowerBrowserPanel.Visible = false;
                            this.messagePanel.Visible = true;
                            this.messageLabel.Text = "PostSharp Professional makes Visual Studio aware of aspects in your code thanks to the aspect browser and IntelliSense enhancements.";
                            this.linkLabel.Visible = true;
                            this.linkLabel.Text = "Compare features of the Professional Edition.";
                        }

                        // Add an aspect instance.
                        foreach ( AspectInstanceInfo instance in aspect.Instances )
                        {
                            CodeTreeNode instanceNode = this.lowerTreeView.GetNode( instance.TargetDeclaration );
                            instanceNode.Effects.Add( instance );

                            // Add an explicit target.
                            foreach ( AspectTargetInfo target in instance.Targets )
                            {
                                CodeTreeNode targetNode;

                                // A target on the same declaration as its instance reuses the
                                // instance node. The effects then stack on one node, and
                                // ColorizeLowerTreeNode combines them into one icon.
                                if ( !target.TargetDeclaration.Equals( instance.TargetDeclaration ) )
                                {
                                    targetNode = this.lowerTreeView.GetNode( target.TargetDeclaration );
                                }
                                else
                                {
                                    targetNode = instanceNode;
                                }
                                targetNode.Effects.Add( target );

                                if ( this.showDetails )
                                {
                                    // Add a join point
                                    foreach ( JoinPointInfo joinPoint in target.JoinPoints )
                                    {
                                        CodeTreeNode joinPointNode;

                                        if ( !joinPoint.TargetDeclaration.Equals( target.TargetDeclaration ) )
                                        {
                                            joinPointNode = this.lowerTreeView.GetNode( joinPoint.TargetDeclaration );
                                        }
                                        else
                                        {
                                            joinPointNode = targetNode;
                                        }
                                        joinPointNode.Effects.Add( joinPoint );
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Advice effects exist only if PopulateUpperTreeView ran in details mode.
                        // So these join points appear only then, even though no details check is
                        // made here.
                        AdviceInfo advice = effect as AdviceInfo;
                        if ( advice != null )
                        {
                            // Add a join point
                            foreach ( JoinPointInfo joinPoint in advice.JoinPoints )
                            {
                                CodeTreeNode joinPointNode = this.lowerTreeView.GetNode( joinPoint.TargetDeclaration );
                                joinPointNode.Effects.Add( joinPoint );
                            }
                        }
                    }
                }

                // Colorizing runs after every effect has been attached, because each icon depends
                // on the full set on its node. Sorting comes last.
                this.lowerTreeView.VisitNodes( this.ColorizeLowerTreeNode );
                this.lowerTreeView.Sort();
            }
        }

        /// <summary>
        /// Unlike the upper handler, this one does not rebuild any tree. It only updates
        /// highlighting in both trees.
        /// </summary>
        private void treeBottom_AfterSelect( object sender, TreeViewEventArgs e )
        {
            try
            {
                if ( this.refreshInProgress )
                {
                    return;
                }

                this.selectedNode = (CodeTreeNode) this.lowerTreeView.SelectedNode;

                this.upperTreeView.BeginUpdate();
                this.lowerTreeView.BeginUpdate();
                this.OnLowerTreeNodeSelected( this.selectedNode );
                this.upperTreeView.EndUpdate();
                this.lowerTreeView.EndUpdate();

                this.OnSelectionChanged();
            }
            catch ( Exception ex )
            {
                OnExceptionAttribute.ReportFatalSwallowedException( ex );
            }
        }

        /// <summary>
        /// Details mode only. After clearing highlights in both trees, each effect lights its
        /// chain: an instance lights its own declaration and all its targets, a target lights its
        /// declaration and its join points, and a join point lights itself below and its advice
        /// above.
        /// </summary>
        private void OnLowerTreeNodeSelected( CodeTreeNode node )
        {
            if ( this.showDetails )
            {
                this.upperTreeView.BeginUpdate();
                this.lowerTreeView.BeginUpdate();

                this.upperTreeView.ResetNodeHighlighting();
                this.lowerTreeView.ResetNodeHighlighting();

                if ( node != null )
                {
                    foreach ( object effect in node.Effects )
                    {
                        AspectInstanceInfo instance = effect as AspectInstanceInfo;
                        if ( instance != null )
                        {
                            this.ColorizeAspectInstance( instance );
                        }
                        else
                        {
                            AspectTargetInfo target = effect as AspectTargetInfo;
                            if ( target != null )
                            {
                                this.ColorizeAspectTarget( target );
                            }
                            else
                            {
                                JoinPointInfo joinPoint = effect as JoinPointInfo;
                                if ( joinPoint != null )
                                {
                                    this.ColorizeJoinPoint( joinPoint );
                                }
                            }
                        }
                    }
                }

                this.upperTreeView.EndUpdate();
                this.lowerTreeView.EndUpdate();
            }
        }

        /// <summary>
        /// This links a lower-tree join point back to the upper-tree advice that produced it.
        /// </summary>
        private void ColorizeJoinPoint( JoinPointInfo joinPoint )
        {
            this.lowerTreeView.HighlightNode(joinPoint.TargetDeclaration );

            this.upperTreeView.HighlightNode(joinPoint.Advice.AdviceDeclaration );
        }

        private void ColorizeAspectTarget( AspectTargetInfo target )
        {
            this.lowerTreeView.HighlightNode(target.TargetDeclaration );

            foreach ( JoinPointInfo joinPoint in target.JoinPoints )
            {
                this.ColorizeJoinPoint( joinPoint );
            }
        }

        private void ColorizeAspectInstance( AspectInstanceInfo instance )
        {
            this.lowerTreeView.HighlightNode(instance.TargetDeclaration );

            foreach ( AspectTargetInfo target in instance.Targets )
            {
                this.ColorizeAspectTarget( target );
            }
        }

        /// <summary>
        /// Opens the editions comparison link, tagged with "AspectBrowser" as the source.
        /// </summary>
        private void linkLabel_Click( object sender, EventArgs e )
        {
            WebBrowser.OpenUrl( Links.CompareEditions, "AspectBrowser" );
        }

        /// <summary>
        /// components owns the container-created commonImageList, so it is disposed together with
        /// the control.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if ( disposing && this.components != null )
            {
                this.components.Dispose();
            }
            base.Dispose( disposing );
        }

        /// <summary>
        /// Designer layout. splitContainer and noAspectPanel fill the same area, as do
        /// lowerBrowserPanel and messagePanel inside the lower pane. The code switches between them
        /// only through Visible. Both trees start sorted alphabetically with no grouping, which
        /// OnOptionsChanged compares against.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label1 = new Label();
            this.splitContainer = new SplitContainer();
            this.lowerBrowserPanel = new Panel();
            this.messagePanel = new Panel();
            this.linkLabel = new LinkLabel();
            this.messageLabel = new Label();
            this.commonImageList = new ImageList( this.components );
            this.noAspectPanel = new Panel();
            this.noAspectLabel = new Label();
            this.upperTreeView = new CodeTreeView();
            this.lowerTreeView = new CodeTreeView();
            ( (System.ComponentModel.ISupportInitialize) this.splitContainer ).BeginInit();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.lowerBrowserPanel.SuspendLayout();
            this.messagePanel.SuspendLayout();
            this.noAspectPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.FlatStyle = FlatStyle.System;
            this.label1.Location = new Point( 3, 5 );
            this.label1.Name = "label1";
            this.label1.Size = new Size( 77, 13 );
            this.label1.TabIndex = 1;
            this.label1.Text = "Affected code:";
            this.label1.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // splitContainer
            // 
            this.splitContainer.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.splitContainer.Cursor = Cursors.Default;
            this.splitContainer.Location = new Point( 0, 0 );
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = Orientation.Horizontal;
            this.splitContainer.Panel1.Controls.Add( this.upperTreeView );
            this.splitContainer.Panel2.Controls.Add( this.lowerBrowserPanel );
            this.splitContainer.Panel2.Controls.Add( this.messagePanel );
            this.splitContainer.Size = new Size( 323, 689 );
            this.splitContainer.SplitterDistance = 400;
            this.splitContainer.TabIndex = 3;
            // 
            // lowerBrowserPanel
            // 
            this.lowerBrowserPanel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lowerBrowserPanel.Controls.Add( this.label1 );
            this.lowerBrowserPanel.Controls.Add( this.lowerTreeView );
            this.lowerBrowserPanel.Location = new Point( 0, 0 );
            this.lowerBrowserPanel.Name = "lowerBrowserPanel";
            this.lowerBrowserPanel.Size = new Size( 323, 282 );
            this.lowerBrowserPanel.TabIndex = 3;
            // 
            // messagePanel
            // 
            this.messagePanel.Controls.Add( this.linkLabel );
            this.messagePanel.Controls.Add( this.messageLabel );
            this.messagePanel.Dock = DockStyle.Fill;
            this.messagePanel.Location = new Point( 0, 0 );
            this.messagePanel.Name = "messagePanel";
            this.messagePanel.Size = new Size( 323, 285 );
            this.messagePanel.TabIndex = 3;
            this.messagePanel.Visible = false;
            // 
            // linkLabel
            // 
            this.linkLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.linkLabel.Location = new Point( 6, 150 );
            this.linkLabel.Name = "linkLabel";
            this.linkLabel.Size = new Size( 314, 56 );
            this.linkLabel.TabIndex = 1;
            this.linkLabel.TabStop = true;
            this.linkLabel.Text = "(Hyperlink)";
            this.linkLabel.Click += this.linkLabel_Click;
            // 
            // messageLabel
            // 
            this.messageLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.messageLabel.Location = new Point( 3, 8 );
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new Size( 317, 120 );
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "(Text)";
            // 
            // commonImageList
            // 
            this.commonImageList.ColorDepth = ColorDepth.Depth8Bit;
            this.commonImageList.ImageSize = new Size( 16, 16 );
            this.commonImageList.TransparentColor = Color.Transparent;
            // 
            // noAspectPanel
            // 
            this.noAspectPanel.Controls.Add( this.noAspectLabel );
            this.noAspectPanel.Dock = DockStyle.Fill;
            this.noAspectPanel.Location = new Point( 0, 0 );
            this.noAspectPanel.Name = "noAspectPanel";
            this.noAspectPanel.Size = new Size( 323, 689 );
            this.noAspectPanel.TabIndex = 1;
            // 
            // noAspectLabel
            // 
            this.noAspectLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.noAspectLabel.Location = new Point( 9, 13 );
            this.noAspectLabel.Name = "noAspectLabel";
            this.noAspectLabel.Size = new Size( 302, 373 );
            this.noAspectLabel.TabIndex = 0;
            this.noAspectLabel.Text = "There is no aspect in the current solution, or the solution has not yet been built.";
            // 
            // upperTreeView
            // 
            this.upperTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.upperTreeView.BorderStyle = BorderStyle.None;
            this.upperTreeView.Grouping = CodeGrouping.None;
            this.upperTreeView.HideSelection = false;
            this.upperTreeView.Location = new Point( 0, 0 );
            this.upperTreeView.Margin = new Padding( 0 );
            this.upperTreeView.Name = "upperTreeView";
            this.upperTreeView.PathSeparator = ".";
            this.upperTreeView.ShowNodeToolTips = true;
            this.upperTreeView.Size = new Size( 323, 397 );
            this.upperTreeView.Sorted = true;
            this.upperTreeView.SortOrder = CodeSortOrder.Alphabetically;
            this.upperTreeView.TabIndex = 0;
            this.upperTreeView.AfterSelect += this.treeTop_AfterSelect;
            this.upperTreeView.DoubleClick += this.treeTop_DoubleClick;
            this.upperTreeView.MouseClick += this.treeTop_MouseClick;
            // 
            // lowerTreeView
            // 
            this.lowerTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lowerTreeView.BorderStyle = BorderStyle.None;
            this.lowerTreeView.Grouping = CodeGrouping.None;
            this.lowerTreeView.HideSelection = false;
            this.lowerTreeView.Location = new Point( 0, 21 );
            this.lowerTreeView.Margin = new Padding( 0, 3, 0, 0 );
            this.lowerTreeView.Name = "lowerTreeView";
            this.lowerTreeView.PathSeparator = ".";
            this.lowerTreeView.ShowNodeToolTips = true;
            this.lowerTreeView.Size = new Size( 323, 264 );
            this.lowerTreeView.Sorted = true;
            this.lowerTreeView.SortOrder = CodeSortOrder.Alphabetically;
            this.lowerTreeView.TabIndex = 2;
            this.lowerTreeView.AfterSelect += this.treeBottom_AfterSelect;
            this.lowerTreeView.DoubleClick += this.treeBottom_DoubleClick;
            this.lowerTreeView.MouseClick += this.treeBottom_MouseClick;
            // 
            // AspectExplorerControl
            // 
            this.BackColor = SystemColors.Control;
            this.Controls.Add( this.splitContainer );
            this.Controls.Add( this.noAspectPanel );
            this.Name = "AspectExplorerControl";
            this.Size = new Size( 323, 689 );
            this.splitContainer.Panel1.ResumeLayout( false );
            this.splitContainer.Panel2.ResumeLayout( false );
            ( (System.ComponentModel.ISupportInitialize) this.splitContainer ).EndInit();
            this.splitContainer.ResumeLayout( false );
            this.lowerBrowserPanel.ResumeLayout( false );
            this.lowerBrowserPanel.PerformLayout();
            this.messagePanel.ResumeLayout( false );
            this.noAspectPanel.ResumeLayout( false );
            this.ResumeLayout( false );
        }
    }
}

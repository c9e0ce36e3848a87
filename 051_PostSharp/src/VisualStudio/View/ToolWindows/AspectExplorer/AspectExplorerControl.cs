/*
 * Shows a two-pane browser of the aspects in a solution. The upper tree lists aspect classes and,
 * in detail mode, their advices. Selecting a type node there fills the lower tree with the code
 * the aspect affects: instances, targets and join points. Every rebuild goes through
 * InternalRefresh, whether it starts from the solution's Updated event, from the Solution setter
 * or from an options change. InternalRefresh saves each tree's state, rebuilds, restores the state
 * and replays both selection handlers. Services stay null until the global service provider runs
 * OnServiceProviderInitialized, so options, context menus and navigation depend on that call
 * having happened.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Security.Permissions;
using System.Windows.Forms;
using PostSharp.Aspects;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.UIServices;
using PostSharp.VisualStudio.Utils;

#endregion

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    public class AspectExplorerControl : UserControl
    {
        /// <summary>
        /// Model currently shown; the Solution setter keeps its Updated subscription pointing at
        /// whichever instance is stored here.
        /// </summary>
        private SolutionInfo solution;
        /// <summary>
        /// Node most recently selected by the user in either tree, written by both AfterSelect
        /// handlers and read by SelectedDeclaration; refreshes do not update it.
        /// </summary>
        private CodeTreeNode selectedNode;
        /// <summary>
        /// Copy of the ShowDetails option. When false, advices and join points are not added to the
        /// trees, upper nodes get no icon mask and neither tree is highlighted.
        /// </summary>
        private bool showDetails;
        /// <summary>
        /// True while InternalRefresh rebuilds, so the AfterSelect events raised by clearing and
        /// restoring nodes are ignored; the refresh calls the selection logic itself instead.
        /// </summary>
        private bool refreshInProgress;

        /// <summary>
        /// These three stay null until OnServiceProviderInitialized assigns them.
        /// </summary>
        private IOptionsService optionsService;
        private ICodeLocationService codeLocationService;
        private IUIService uiService;

        #region Designer Code

        private IContainer components;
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
        private LinkLabel downloadSampleLinkLabel;
        private Label noAspectLabel;

        /// <summary>
        /// Both trees get the image list returned by IconUtils.GetGlobalImageList, with index 0 as
        /// the default icon. Service lookup is deferred by registering a callback rather than done
        /// here.
        /// </summary>
        public AspectExplorerControl()
        {
            InitializeComponent();

            this.upperTreeView.ImageList = IconUtils.GetGlobalImageList( components );
            this.upperTreeView.ImageIndex = 0;
            this.lowerTreeView.ImageList = IconUtils.GetGlobalImageList( components );
            this.lowerTreeView.ImageIndex = 0;

            GlobalServiceProvider.AddInitializeAction( OnServiceProviderInitialized );
        }

        /// <summary>
        /// Resolves the services, subscribes to option changes, then applies the current options
        /// once by calling the handler directly; the handler ignores its null arguments.
        /// </summary>
        private void OnServiceProviderInitialized( IServiceProvider site )
        {
            ServiceProviderHelper.GetService( site, out this.optionsService );
            ServiceProviderHelper.GetService( site, out this.uiService );
            ServiceProviderHelper.GetService( site, out this.codeLocationService );

            this.optionsService.GeneralOptions.Changed += this.OnOptionsChanged;
            this.OnOptionsChanged( null, null );
        }

        /// <summary>
        /// Compares each tree's sort order and grouping, and showDetails, with the stored options
        /// and copies over only what differs. For example, if only LowerPanelGrouping changed, only
        /// the lower tree is updated, the flag becomes true and one refresh follows.
        /// </summary>
        private void OnOptionsChanged( object sender, EventArgs e )
        {
            IGeneralOptions options = this.optionsService.GeneralOptions;

            bool optionsChanged = false;

            if ( this.upperTreeView.SortOrder != options.UpperPanelSortOrder
                 || this.upperTreeView.Grouping != options.UpperPanelGrouping )
            {
                this.upperTreeView.SortOrder = options.UpperPanelSortOrder;
                this.upperTreeView.Grouping = options.UpperPanelGrouping;
                optionsChanged = true;
            }

            if ( this.lowerTreeView.SortOrder != options.LowerPanelSortOrder
                 || this.lowerTreeView.Grouping != options.LowerPanelGrouping )
            {
                this.lowerTreeView.SortOrder = options.LowerPanelSortOrder;
                this.lowerTreeView.Grouping = options.LowerPanelGrouping;
                optionsChanged = true;
            }

            if ( this.showDetails != options.ShowDetails )
            {
                this.showDetails = options.ShowDetails;
                optionsChanged = true;
            }

            // One refresh covers any number of changed settings; when nothing differs, no rebuild
            // happens.
            if ( optionsChanged )
            {
                this.InternalRefresh();
            }
        }

        /// <summary>
        /// Declaration of whichever node the user last selected in either tree, or null if there
        /// was none.
        /// </summary>
        public DeclarationInfo SelectedDeclaration
        {
            get
            {
                if ( this.selectedNode != null )
                {
                    return this.selectedNode.Declaration;
                }
                else
                {
                    return null;
                }
            }
        }

        #endregion


        #region Base class overrides

        /// <summary>
        /// Space is kept out of mnemonic processing and always goes to the base handling; any other
        /// character that matches a mnemonic is consumed here.
        /// </summary>
        [UIPermission( SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows )]
        protected override bool ProcessDialogChar( char charCode )
        {
            if ( charCode != ' ' && this.ProcessMnemonic( charCode ) )
            {
                return true;
            }
            else
            {
                return base.ProcessDialogChar( charCode );
            }
        }

        protected override bool CanEnableIme
        {
            get { return true; }
        }

        #endregion


        #region Public/internal members

        /// <summary>
        /// The setter unsubscribes from the old solution before subscribing to the new one, so only
        /// the stored instance can trigger refreshes. Assigning the same instance again still
        /// leaves a single subscription, and it always forces a rebuild. Assigning null makes the
        /// refresh show the no-aspect panel.
        /// </summary>
        public SolutionInfo Solution
        {
            get
            {
                return this.solution;
            }

            set
            {
                if ( this.solution != null )
                {
                    this.solution.Updated -= this.ExternalRefresh;
                }

                this.solution = value;

                if ( this.solution != null )
                {
                    this.solution.Updated += this.ExternalRefresh;
                }

                this.InternalRefresh();
            }
        }

        #endregion


        #region Event handlers

        /// <summary>
        /// Reads the Tag of the upper selection rather than its Effects; yields null when nothing
        /// is selected or the Tag is not an AspectClassInfo.
        /// </summary>
        internal AspectClassInfo SelectedAspect
        {
            get
            {
                if ( this.upperTreeView.SelectedNode != null )
                {
                    return this.upperTreeView.SelectedNode.Tag as AspectClassInfo;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the declaration of the lower selection whatever kind of effect that node holds.
        /// </summary>
        internal DeclarationInfo SelectedJoinPoint
        {
            get
            {
                if ( this.lowerTreeView.SelectedNode != null )
                {
                    return ( (CodeTreeNode) this.lowerTreeView.SelectedNode ).Declaration;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Handler for the solution's Updated event; thread marshalling is left to InternalRefresh.
        /// </summary>
        [ExceptionHandler]
        private void ExternalRefresh( object sender, EventArgs e )
        {
            this.InternalRefresh();
        }


        /// <summary>
        /// When called off the UI thread, BeginInvoke queues the two-argument overload and returns
        /// at once, so the rebuild happens later on the UI thread.
        /// </summary>
        private void InternalRefresh()
        {
            // Propagates the event to the GUI dispatcher.
            if ( this.InvokeRequired )
            {
                this.BeginInvoke( new EventHandler( this.InternalRefresh ), new object[] {null, EventArgs.Empty} );
            }
            else
            {
                this.InternalRefresh( null, EventArgs.Empty );
            }
        }

        /// <summary>
        /// Swaps the split container for the no-aspect panel; each refresh makes the split
        /// container visible again before deciding.
        /// </summary>
        private void ShowNoAspectMessage()
        {
            this.splitContainer.Visible = false;
            this.noAspectPanel.Visible = true;
        }

        /// <summary>
        /// Rebuilds both trees. The disposal check matters because a refresh queued with
        /// BeginInvoke can run after the control is gone.
        /// </summary>
        [ExceptionHandler]
        private void InternalRefresh( object sender, EventArgs e )
        {
            if ( this.IsDisposed )
            {
                return;
            }

            Cursor.Current = Cursors.WaitCursor;
            this.refreshInProgress = true;
            this.splitContainer.Visible = true;
            this.noAspectPanel.Visible = false;

            this.upperTreeView.BeginUpdate();
            this.lowerTreeView.BeginUpdate();

            // State is captured before the nodes are cleared so expansion and selection can be
            // reapplied to the rebuilt nodes.
            object topSavedState = this.upperTreeView.SaveState();
            object bottomSavedState = this.lowerTreeView.SaveState();

            // The lower tree is cleared too; it is refilled only by OnUpperTreeNodeSelected once
            // the upper selection has been restored.
            this.upperTreeView.Nodes.Clear();
            this.lowerTreeView.Nodes.Clear();

            bool aspectFound = false;

            // Populate the tree for the whole solution.
            if ( this.solution != null )
            {
                IList<AspectClassInfo> aspects = this.solution.AspectClasses;
                // A null list and an empty list are treated alike: both lead to the no-aspect
                // panel.
                if ( aspects != null && aspects.Count > 0 )
                {
                    aspectFound = true;

                    this.PopulateUpperTreeView( aspects );

                    // Re-sort the tree
                    this.upperTreeView.Sort();
                }
            }

            if ( !aspectFound )
            {
                this.ShowNoAspectMessage();
            }

            // The rebuild is closed as one update batch, and a second batch then covers restoring
            // state, replaying selection and auto-expansion.
            this.upperTreeView.EndUpdate();
            this.lowerTreeView.EndUpdate();

            this.upperTreeView.BeginUpdate();
            this.lowerTreeView.BeginUpdate();

            // Order matters here. Restoring the upper selection and running
            // OnUpperTreeNodeSelected rebuilds the lower tree, and only after that can the lower
            // state be loaded onto the new nodes. If the restored upper selection is null or not a
            // type, the message panel replaces the lower tree.
            this.upperTreeView.LoadState( topSavedState );
            this.OnUpperTreeNodeSelected( (CodeTreeNode) this.upperTreeView.SelectedNode );
            this.lowerTreeView.LoadState( bottomSavedState );
            this.OnLowerTreeNodeSelected( (CodeTreeNode) this.lowerTreeView.SelectedNode );

            this.lowerTreeView.AutoExpand();
            this.upperTreeView.AutoExpand();

            this.upperTreeView.EndUpdate();
            this.lowerTreeView.EndUpdate();

            this.refreshInProgress = false;
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Makes the lower browser visible, then adds each aspect class as an effect on the node
        /// for its declaration. In detail mode it also adds each advice, using the class node when
        /// the advice is declared on the class itself.
        /// </summary>
        private void PopulateUpperTreeView( IList<AspectClassInfo> aspects )
        {
            this.lowerBrowserPanel.Visible = true;
            this.messagePanel.Visible = false;

            // Populate aspect effects. 
            foreach ( AspectClassInfo aspectClass in aspects )
            {
                CodeTreeNode node = this.upperTreeView.GetNode( aspectClass.AspectClassDeclaration );

                node.Effects.Add( aspectClass );

                if ( this.showDetails )
                {
                    foreach ( AdviceInfo advice in aspectClass.Advices )
                    {
                        CodeTreeNode adviceNode = node;
                        // An advice declared on the aspect class itself is attached to the class
                        // node, so that node holds both the AspectClassInfo and the AdviceInfo.
                        if ( !advice.AdviceDeclaration.Equals( aspectClass.AspectClassDeclaration ) )
                        {
                            adviceNode = this.upperTreeView.GetNode( advice.AdviceDeclaration );
                        }

                        adviceNode.Effects.Add( advice );
                    }
                }
            }

            // Icon masks and grey text are applied only in detail mode; otherwise upper nodes keep
            // their default look.
            if ( this.showDetails )
            {
                // Colorize the tree.
                this.upperTreeView.VisitNodes( new VisitCodeTreeNodeCallback( ColorizeUpperTreeNode ) );
            }
        }

        /// <summary>
        /// Builds the mask from the kinds of effect on the node and replaces any previous mask. For
        /// example, a node with an AspectClassInfo and an AdviceInfo gets Red | Green. Nodes with
        /// no effect are greyed.
        /// </summary>
        private static void ColorizeUpperTreeNode( CodeTreeNode node )
        {
            if ( node.Effects.Count > 0 )
            {
                IconMask maskToBeAdded = IconMask.None;

                if ( node.Effects.Exists( o => o is AspectClassInfo ) )
                {
                    maskToBeAdded |= IconMask.Red;
                }

                if ( node.Effects.Exists( o => o is AdviceInfo ) )
                {
                    maskToBeAdded |= IconMask.Green;
                }


                node.IconMask = maskToBeAdded;
                node.ForeColor = Color.Black;
            }
            else
            {
                node.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Text colour is set in every mode, but the mask only in detail mode. For example, a node
        /// holding an AspectInstanceInfo and a JoinPointInfo gets Red | Blue.
        /// </summary>
        private void ColorizeLowerTreeNode( CodeTreeNode node )
        {
            if ( node.Effects.Count > 0 )
            {
                if ( this.showDetails )
                {
                    bool aspectInstanceFound = node.Effects.Exists( o => o is AspectInstanceInfo );
                    bool aspectTargetFound = node.Effects.Exists( o => o is AspectTargetInfo );
                    bool joinPointFound = node.Effects.Exists( o => o is JoinPointInfo );

                    IconMask maskToBeAdded = IconMask.None;

                    if ( aspectInstanceFound )
                    {
                        maskToBeAdded |= IconMask.Red;
                    }

                    if ( aspectTargetFound )
                    {
                        maskToBeAdded |= IconMask.Green;
                    }

                    if ( joinPointFound )
                    {
                        maskToBeAdded |= IconMask.Blue;
                    }

                    node.IconMask = maskToBeAdded;
                }

                node.ForeColor = Color.Black;
            }
            else
            {
                node.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// A right-click first selects the node under the pointer, so menu commands reading
        /// SelectedAspect see that node. Clicking empty space clears the selection and shows no
        /// menu. The menu is placed at MousePosition, which is in screen coordinates, unlike
        /// e.Location.
        /// </summary>
        [ExceptionHandler]
        private void treeTop_MouseClick( object sender, MouseEventArgs e )
        {
            if ( e.Button == MouseButtons.Right )
            {
                this.upperTreeView.SelectedNode = this.upperTreeView.GetNodeAt( e.Location );

                if ( this.upperTreeView.SelectedNode != null )
                {
                    this.uiService.ShowContextMenu( ContextMenuId.AspectBrowserUpperPane, MousePosition );
                }
            }
        }

        /// <summary>
        /// Same right-click behaviour for the lower pane, with its own menu id; commands can read
        /// SelectedJoinPoint.
        /// </summary>
        [ExceptionHandler]
        private void treeBottom_MouseClick( object sender, MouseEventArgs e )
        {
            if ( e.Button == MouseButtons.Right )
            {
                this.lowerTreeView.SelectedNode = this.lowerTreeView.GetNodeAt( e.Location );

                if ( this.lowerTreeView.SelectedNode != null )
                {
                    this.uiService.ShowContextMenu( ContextMenuId.AspectBrowserLowerPane, MousePosition );
                }
            }
        }


        /// <summary>
        /// Records the selection and rebuilds the lower tree for it. Here the lower state is saved
        /// before the rebuild and loaded after AutoExpand, so the saved expansion and selection are
        /// applied over the automatic expansion.
        /// </summary>
        [ExceptionHandler]
        private void treeTop_AfterSelect( object sender, TreeViewEventArgs e )
        {
            if ( this.refreshInProgress )
            {
                return;
            }

            this.selectedNode = (CodeTreeNode) this.upperTreeView.SelectedNode;
            object lowerState = this.lowerTreeView.SaveState();
            this.lowerTreeView.BeginUpdate();

            this.OnUpperTreeNodeSelected( this.selectedNode );

            this.lowerTreeView.EndUpdate();
            this.lowerTreeView.BeginUpdate();
            this.lowerTreeView.AutoExpand();            
            this.lowerTreeView.LoadState( lowerState );
            this.lowerTreeView.EndUpdate();

             
        }

        /// <summary>
        /// Does nothing when the location service returns no position for the declaration.
        /// </summary>
        private void NavigateTo( DeclarationInfo declaration )
        {
            ICodePosition codePosition = this.codeLocationService.GetCodePosition( declaration );

            if ( codePosition != null )
            {
                codePosition.NavigateTo();
            }
        }

        /// <summary>
        /// Nodes whose Declaration is null are ignored on double-click.
        /// </summary>
        [ExceptionHandler]
        private void treeTop_DoubleClick( object sender, EventArgs e )
        {
            CodeTreeNode selectedNode = (CodeTreeNode) this.upperTreeView.SelectedNode;

            if ( selectedNode != null && selectedNode.Declaration != null )
            {
                this.NavigateTo( selectedNode.Declaration );
            }
        }

        [ExceptionHandler]
        private void treeBottom_DoubleClick( object sender, EventArgs e )
        {
            CodeTreeNode selectedNode = (CodeTreeNode) this.lowerTreeView.SelectedNode;

            if ( selectedNode != null && selectedNode.Declaration != null )
            {
                this.NavigateTo( selectedNode.Declaration );
            }
        }


        /// <summary>
        /// Has two parts. In detail mode it first resets the upper highlighting and highlights each
        /// aspect class on the node together with the nodes of all its advices. It then fills the
        /// lower tree, but only for nodes whose declaration is a type.
        /// </summary>
        private void OnUpperTreeNodeSelected( CodeTreeNode node )
        {

            if ( this.showDetails )
            {
                this.upperTreeView.ResetNodeHighlighting();

                if ( node != null )
                {
                    foreach ( object o in node.Effects )
                    {
                        AspectClassInfo aspectClass = o as AspectClassInfo;

                        if ( aspectClass != null )
                        {
                            this.upperTreeView.HighlightNode( node );

                            foreach ( AdviceInfo advice in aspectClass.Advices )
                            {
                                CodeTreeNode adviceNode = this.upperTreeView.GetNode( advice.AdviceDeclaration );

                                this.upperTreeView.HighlightNode( adviceNode );
                            }
                        }
                    }
                }
            }

            // Populate the lower tree.

            if ( node == null || node.Declaration == null
                 ||
                 node.Declaration.Kind != DeclarationKind.Type )
            {
                // Any node that is not a type, or no node at all, hides the lower tree behind a
                // prompt; the lower nodes are not cleared on this path.
                this.lowerBrowserPanel.Visible = false;
                this.messagePanel.Visible = true;
                this.messageLabel.Text = "Select an aspect from the list above.";
                this.linkLabel.Visible = false;

                return;
            }

            this.messagePanel.Visible = false;
            this.lowerBrowserPanel.Visible = true;

            // The lower tree is rebuilt from scratch from the effects of the selected node.
            this.lowerTreeView.Nodes.Clear();


            foreach ( object effect in node.Effects )
            {
                AspectClassInfo aspectClass = effect as AspectClassInfo;

                if ( aspectClass != null )
                {
                    // With a limited license, the message panel covers the lower browser, yet the
                    // lower nodes are still built below it.
                    if ( aspectClass.LimitedLicense )
                    {
                        this.lowerBrowserPanel.Visible = false;
                        this.messagePanel.Visible = true;
                        this.messageLabel.Text =
                            "The Professional Edition of PostSharp makes Visual Studio aware of aspects in your code thanks to the aspect browser and IntelliSense enhancements.";
                        this.linkLabel.Visible = true;
                        this.linkLabel.Text = "Compare features of the Professional Edition.";
                    }

                    foreach ( AspectInstanceInfo aspectInstance in aspectClass.Instances )
                    {
                        // The instance node is keyed by the instance's target. A target on the
                        // same declaration reuses that node, and a join point on its target's
                        // declaration reuses the target node. For example, an instance on class C
                        // with a target C.M puts the instance effect on C and the target effect on
                        // C.M.
                        CodeTreeNode instanceNode = this.lowerTreeView.GetNode( aspectInstance.TargetDeclaration );
                        instanceNode.Effects.Add( aspectInstance );

                        foreach ( AspectTargetInfo target in aspectInstance.Targets )
                        {
                            CodeTreeNode targetNode;
                            if ( !target.TargetDeclaration.Equals( aspectInstance.TargetDeclaration ) )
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

                // A node holding both an aspect class and its own advice runs both branches, so
                // the advice's join points are added on top of the ones reached through the
                // instances. Advices reach this point only in detail mode, because only then are
                // they added to the upper tree.
                AdviceInfo advice = effect as AdviceInfo;
                if ( advice != null )
                {
                    foreach ( JoinPointInfo joinPoint in advice.JoinPoints )
                    {
                        CodeTreeNode joinPointNode = this.lowerTreeView.GetNode( joinPoint.TargetDeclaration );
                        joinPointNode.Effects.Add( joinPoint );
                    }
                }
            }



            // Colorize and sort the tree.
            this.lowerTreeView.VisitNodes( new VisitCodeTreeNodeCallback( this.ColorizeLowerTreeNode ) );

            // Sorting comes after colouring, once every node has received its effects.
            this.lowerTreeView.Sort();
        }

        /// <summary>
        /// Also writes selectedNode, so SelectedDeclaration follows whichever tree was clicked
        /// last.
        /// </summary>
        [ExceptionHandler]
        private void treeBottom_AfterSelect( object sender, TreeViewEventArgs e )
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
        }

        /// <summary>
        /// Works only in detail mode. It clears the highlighting in both trees, then highlights
        /// every declaration reachable from the node's effects, including the advice nodes in the
        /// upper tree.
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
                    foreach ( object o in node.Effects )
                    {
                        AspectInstanceInfo aspectInstance = o as AspectInstanceInfo;

                        if ( aspectInstance != null )
                        {
                            this.ColorizeAspectInstance( aspectInstance );

                            continue;
                        }

                        AspectTargetInfo aspectTarget = o as AspectTargetInfo;

                        if ( aspectTarget != null )
                        {
                            this.ColorizeAspectTarget( aspectTarget );
                            continue;
                        }

                        JoinPointInfo joinPoint = o as JoinPointInfo;

                        if ( joinPoint != null )
                        {
                            this.ColorizeJoinPoint( joinPoint );
                            continue;
                        }
                    }
                }

                this.upperTreeView.EndUpdate();
                this.lowerTreeView.EndUpdate();
            }
        }

        /// <summary>
        /// Highlights the join point's code in the lower tree and its advice in the upper tree,
        /// tying the two panes together.
        /// </summary>
        private void ColorizeJoinPoint( JoinPointInfo joinPoint )
        {
            this.lowerTreeView.HighlightNode( joinPoint.TargetDeclaration );
            this.upperTreeView.HighlightNode( joinPoint.Advice.AdviceDeclaration );
        }

        /// <summary>
        /// A target highlights its own declaration and then every one of its join points.
        /// </summary>
        private void ColorizeAspectTarget( AspectTargetInfo target )
        {
            this.lowerTreeView.HighlightNode( target.TargetDeclaration );
            foreach ( JoinPointInfo joinPoint in target.JoinPoints )
            {
                this.ColorizeJoinPoint( joinPoint );
            }
        }

        /// <summary>
        /// An instance highlights its declaration and then follows each of its targets down to
        /// their join points.
        /// </summary>
        private void ColorizeAspectInstance( AspectInstanceInfo instance )
        {
            this.lowerTreeView.HighlightNode( instance.TargetDeclaration );

            foreach ( AspectTargetInfo target in instance.Targets )
            {
                this.ColorizeAspectTarget( target );
            }
        }

        /// <summary>
        /// Opens the samples link from the no-aspect panel.
        /// </summary>
        private void downloadSampleLinkLabel_Click( object sender, EventArgs e )
        {
            WebBrowser.OpenUrl( Links.Samples, "AspectBrowser" );
        }

        /// <summary>
        /// Opens the edition comparison link shown with the limited-license message.
        /// </summary>
        private void linkLabel_Click( object sender, EventArgs e )
        {
            WebBrowser.OpenUrl( Links.CompareEditions, "AspectBrowser" );
        }

        #endregion


        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Disposing the container releases the components added to it, such as
            // commonImageList.
            if ( disposing )
            {
                if ( this.components != null )
                {
                    this.components.Dispose();
                }
            }
            base.Dispose( disposing );
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.lowerBrowserPanel = new System.Windows.Forms.Panel();
            this.messagePanel = new System.Windows.Forms.Panel();
            this.linkLabel = new System.Windows.Forms.LinkLabel();
            this.messageLabel = new System.Windows.Forms.Label();
            this.commonImageList = new System.Windows.Forms.ImageList(this.components);
            this.noAspectPanel = new System.Windows.Forms.Panel();
            this.downloadSampleLinkLabel = new System.Windows.Forms.LinkLabel();
            this.noAspectLabel = new System.Windows.Forms.Label();
            this.upperTreeView = new CodeTreeView();
            this.lowerTreeView = new CodeTreeView();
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
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label1.Location = new System.Drawing.Point(3, 5);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(77, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Affected code:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // splitContainer
            // 
            this.splitContainer.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.splitContainer.Cursor = System.Windows.Forms.Cursors.Default;
            this.splitContainer.Location = new System.Drawing.Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.upperTreeView);
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.lowerBrowserPanel);
            this.splitContainer.Panel2.Controls.Add(this.messagePanel);
            this.splitContainer.Size = new System.Drawing.Size(323, 689);
            this.splitContainer.SplitterDistance = 400;
            this.splitContainer.TabIndex = 3;
            // 
            // lowerBrowserPanel
            // 
            this.lowerBrowserPanel.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lowerBrowserPanel.Controls.Add(this.label1);
            this.lowerBrowserPanel.Controls.Add(this.lowerTreeView);
            this.lowerBrowserPanel.Location = new System.Drawing.Point(0, 0);
            this.lowerBrowserPanel.Name = "lowerBrowserPanel";
            this.lowerBrowserPanel.Size = new System.Drawing.Size(323, 282);
            this.lowerBrowserPanel.TabIndex = 3;
            // 
            // messagePanel
            // 
            this.messagePanel.Controls.Add(this.linkLabel);
            this.messagePanel.Controls.Add(this.messageLabel);
            this.messagePanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.messagePanel.Location = new System.Drawing.Point(0, 0);
            this.messagePanel.Name = "messagePanel";
            this.messagePanel.Size = new System.Drawing.Size(323, 285);
            this.messagePanel.TabIndex = 3;
            this.messagePanel.Visible = false;
            // 
            // linkLabel
            // 
            this.linkLabel.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.linkLabel.Location = new System.Drawing.Point(6, 150);
            this.linkLabel.Name = "linkLabel";
            this.linkLabel.Size = new System.Drawing.Size(314, 56);
            this.linkLabel.TabIndex = 1;
            this.linkLabel.TabStop = true;
            this.linkLabel.Text = "(Hyperlink)";
            this.linkLabel.Click += new System.EventHandler(this.linkLabel_Click);
            // 
            // messageLabel
            // 
            this.messageLabel.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.messageLabel.Location = new System.Drawing.Point(3, 8);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new System.Drawing.Size(317, 120);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "(Text)";
            // 
            // commonImageList
            // 
            this.commonImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
            this.commonImageList.ImageSize = new System.Drawing.Size(16, 16);
            this.commonImageList.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // noAspectPanel
            // 
            this.noAspectPanel.Controls.Add(this.downloadSampleLinkLabel);
            this.noAspectPanel.Controls.Add(this.noAspectLabel);
            this.noAspectPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.noAspectPanel.Location = new System.Drawing.Point(0, 0);
            this.noAspectPanel.Name = "noAspectPanel";
            this.noAspectPanel.Size = new System.Drawing.Size(323, 689);
            this.noAspectPanel.TabIndex = 1;
            // 
            // downloadSampleLinkLabel
            // 
            this.downloadSampleLinkLabel.AutoSize = true;
            this.downloadSampleLinkLabel.Location = new System.Drawing.Point(9, 50);
            this.downloadSampleLinkLabel.Name = "downloadSampleLinkLabel";
            this.downloadSampleLinkLabel.Size = new System.Drawing.Size(154, 13);
            this.downloadSampleLinkLabel.TabIndex = 1;
            this.downloadSampleLinkLabel.TabStop = true;
            this.downloadSampleLinkLabel.Text = "Download a sample application";
            this.downloadSampleLinkLabel.Click += new System.EventHandler(this.downloadSampleLinkLabel_Click);
            // 
            // noAspectLabel
            // 
            this.noAspectLabel.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right));
            this.noAspectLabel.Location = new System.Drawing.Point(9, 13);
            this.noAspectLabel.Name = "noAspectLabel";
            this.noAspectLabel.Size = new System.Drawing.Size(311, 33);
            this.noAspectLabel.TabIndex = 0;
            this.noAspectLabel.Text = "There is no aspect in the current solution, or the solution has not yet been buil" +
                "t.";
            // 
            // upperTreeView
            // 
            this.upperTreeView.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.upperTreeView.Grouping = PostSharp.VisualStudio.Model.CodeGrouping.None;
            this.upperTreeView.HideSelection = false;
            this.upperTreeView.Location = new System.Drawing.Point(0, 0);
            this.upperTreeView.Margin = new System.Windows.Forms.Padding(0);
            this.upperTreeView.Name = "upperTreeView";
            this.upperTreeView.PathSeparator = ".";
            this.upperTreeView.ShowNodeToolTips = true;
            this.upperTreeView.Size = new System.Drawing.Size(323, 397);
            this.upperTreeView.Sorted = true;
            this.upperTreeView.SortOrder = PostSharp.VisualStudio.Model.CodeSortOrder.Alphabetically;
            this.upperTreeView.TabIndex = 0;
            this.upperTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeTop_AfterSelect);
            this.upperTreeView.DoubleClick += new System.EventHandler(this.treeTop_DoubleClick);
            this.upperTreeView.MouseClick += new System.Windows.Forms.MouseEventHandler(this.treeTop_MouseClick);
            // 
            // lowerTreeView
            // 
            this.lowerTreeView.Anchor = ((System.Windows.Forms.AnchorStyles) ((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lowerTreeView.Grouping = PostSharp.VisualStudio.Model.CodeGrouping.None;
            this.lowerTreeView.HideSelection = false;
            this.lowerTreeView.Location = new System.Drawing.Point(0, 21);
            this.lowerTreeView.Margin = new System.Windows.Forms.Padding(0, 3, 0, 0);
            this.lowerTreeView.Name = "lowerTreeView";
            this.lowerTreeView.PathSeparator = ".";
            this.lowerTreeView.ShowNodeToolTips = true;
            this.lowerTreeView.Size = new System.Drawing.Size(323, 264);
            this.lowerTreeView.Sorted = true;
            this.lowerTreeView.SortOrder = PostSharp.VisualStudio.Model.CodeSortOrder.Alphabetically;
            this.lowerTreeView.TabIndex = 2;
            this.lowerTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeBottom_AfterSelect);
            this.lowerTreeView.DoubleClick += new System.EventHandler(this.treeBottom_DoubleClick);
            this.lowerTreeView.MouseClick += new System.Windows.Forms.MouseEventHandler(this.treeBottom_MouseClick);
            // 
            // AspectExplorerControl
            // 
            this.BackColor = System.Drawing.SystemColors.Control;
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.noAspectPanel);
            this.Name = "AspectExplorerControl";
            this.Size = new System.Drawing.Size(323, 689);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.ResumeLayout(false);
            this.lowerBrowserPanel.ResumeLayout(false);
            this.lowerBrowserPanel.PerformLayout();
            this.messagePanel.ResumeLayout(false);
            this.noAspectPanel.ResumeLayout(false);
            this.noAspectPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}

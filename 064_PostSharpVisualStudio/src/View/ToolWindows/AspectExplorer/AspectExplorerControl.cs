/*
 * Shows a solution's aspects in two linked tree panes: the upper pane lists aspect classes (and,
 * when details are on, the members that declare their advice), and the lower pane lists the code
 * affected by the aspect selected above. Setting Solution subscribes to its Updated event, and
 * every refresh goes through InternalRefresh, which moves to the UI thread, rebuilds the upper
 * tree, restores saved expansion and selection, and then calls the selection handlers directly to
 * rebuild the lower pane. The refreshInProgress flag makes the AfterSelect handlers ignore
 * selection changes that the rebuild itself causes. The services stay null until the global
 * service provider runs OnServiceProviderInitialized. When ShowDetails is on, each node's Effects
 * list drives its icon colors and the cross-pane highlighting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using PostSharp.VisualStudio.Utils;
using System.Windows.Forms;
using PostSharp.VisualStudio.Services;
using System.ComponentModel;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    /// <summary>
    /// Browses the aspects of a solution and the code they affect.
    /// </summary>
    public class AspectExplorerControl : UserControl
    {
        /// <summary>
        /// Solution being browsed. While it is held, its Updated event is wired to ExternalRefresh.
        /// </summary>
        private SolutionInfo solution;

        /// <summary>
        /// Node the user last selected in either pane. Both AfterSelect handlers overwrite it, so
        /// SelectedDeclaration follows whichever pane was clicked last.
        /// </summary>
        private CodeTreeNode selectedNode;

        // A copy of the Options.ShowDetails
        private bool showDetails;

        // When set to true, prevent the TreeViewElements from updating the current selection in 
        // the ProjecteCode class.
        private bool refreshInProgress;

        /// <summary>
        /// Null until OnServiceProviderInitialized runs. Option handling and navigation dereference
        /// this and the two fields below without checks.
        /// </summary>
        private IOptionsService optionsService;

        /// <summary>
        /// Used by NavigateTo to turn a declaration into a position in the editor.
        /// </summary>
        private ICodeLocationService codeLocationService;

        /// <summary>
        /// Used to show the context menus on right-click.
        /// </summary>
        private IUIService uiService;

        /// <summary>
        /// Initializes a new instance of the <see cref="AspectExplorerControl"/> class.
        /// </summary>
        public AspectExplorerControl()
        {
            // Must run first: it creates the components container and both tree views, which the
            // next lines use.
            InitializeComponent();

            // Both trees get their images from IconUtils, passed the components container; image 0
            // is the default icon for nodes without their own.
            upperTreeView.ImageList = IconUtils.GetGlobalImageList(components);
            upperTreeView.ImageIndex = 0;

            lowerTreeView.ImageList = IconUtils.GetGlobalImageList(components);
            lowerTreeView.ImageIndex = 0;
            
            // Services cannot be fetched yet; they are requested once the global service provider
            // runs this action.
            GlobalServiceProvider.AddInitializeAction(this.OnServiceProviderInitialized);            
        }

        private void OnServiceProviderInitialized(IServiceProvider site)
        {
            // Get services.
            ServiceProviderHelper.GetService(site, out this.optionsService);
            ServiceProviderHelper.GetService(site, out this.uiService);
            ServiceProviderHelper.GetService(site, out this.codeLocationService);

            // Subscribes first, then calls the handler once with null arguments so the current
            // options are applied immediately. If every option already matches the designer
            // defaults (Alphabetically, no grouping, details off), no refresh happens here.
            this.optionsService.GeneralOptions.Changed += this.OnOptionsChanged;            
            this.OnOptionsChanged(null, null);
        }

        private void OnOptionsChanged(object sender, EventArgs e)
        {
            IGeneralOptions options = this.optionsService.GeneralOptions;

            bool mustRefresh = false;

            // A change in either sort order or grouping copies both values into the tree and
            // forces a rebuild.
            if (upperTreeView.SortOrder != options.UpperPanelSortOrder || upperTreeView.Grouping != options.UpperPanelGrouping)
            {
                upperTreeView.SortOrder = options.UpperPanelSortOrder;
                upperTreeView.Grouping = options.UpperPanelGrouping;
                mustRefresh = true;
            }

            if (lowerTreeView.SortOrder != options.LowerPanelSortOrder || lowerTreeView.Grouping != options.LowerPanelGrouping)
            {
                lowerTreeView.SortOrder = options.LowerPanelSortOrder;
                lowerTreeView.Grouping = options.LowerPanelGrouping;
                mustRefresh = true;
            }

            // showDetails caches the option because the trees have no such property to compare
            // against. Without this copy, a change in ShowDetails could not be detected.
            if (this.showDetails != options.ShowDetails)
            {
                this.showDetails = options.ShowDetails;
                mustRefresh = true;
            }

            // However many settings changed, the control is rebuilt only once.
            if (mustRefresh)
            {
                this.InternalRefresh();
            }
        }



        #region Properties
        /// <summary>
        /// Gets currently selected <see cref="DeclarationInfo"/>.
        /// </summary>
        public DeclarationInfo SelectedDeclaration
        {
            get
            {
                // Null when nothing has been selected yet in either pane.
                if (this.selectedNode != null)
                    return this.selectedNode.Declaration;
                else
                    return null;
            }
        }
        #endregion

        /// <summary>
        /// This method has been largely copied from the <see cref="Form"/> method with the same name.
        /// </summary>
        /// <param name="charCode"></param>
        /// <returns></returns>
        [System.Security.Permissions.UIPermission(System.Security.Permissions.SecurityAction.LinkDemand, Window=System.Security.Permissions.UIPermissionWindow.AllWindows)]
        protected override bool ProcessDialogChar(char charCode)
        {
            // Space is excluded so it is not taken as a mnemonic; any other character first gets a
            // chance to activate a child control with a matching mnemonic before default dialog
            // handling.
            if (charCode != ' ' && ProcessMnemonic(charCode ))
            {
                return true;
            }
            return base.ProcessDialogChar(charCode );
        }

        /// <summary>
        /// Gets a value indicating whether Input Method Editor (IME) mode
        /// support is enabled.
        /// </summary>
        protected override bool CanEnableIme
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Specifies the <see cref="SolutionInfo"/> to be browsed. Setting this property triggers the recreation
        /// of the <see cref="TreeViewElement"/> structure.
        /// </summary>
        public SolutionInfo Solution
        {
            get
            {
                return this.solution;
            }

            set
            {
                // Unsubscribes from the previous solution so it can no longer refresh this
                // control. Reassigning the same instance unsubscribes and resubscribes it, leaving
                // one subscription.
                if (this.solution != null)
                {
                    this.solution.Updated -= this.ExternalRefresh;
                }
                this.solution = value;                

                if (this.solution == null)
                {
                    Trace.TraceWarning("AspectExplorerControl: setting Solution to null!");
                }
                else
                {
                    Trace.TraceInformation("AspectExplorerControl now has a Solution!");
                    this.solution.Updated += this.ExternalRefresh;
                }

                // Refreshes even when the value is null; with no solution the no-aspect panel is
                // shown.
                this.InternalRefresh();
            }
        }

        /// <summary>
        /// Gets currently selected <see cref="AspectClassInfo"/>.
        /// </summary>
        internal AspectClassInfo SelectedAspect
        {
            get
            {
                // Returns null when the selected node's Tag is not an AspectClassInfo.
                if (this.upperTreeView.SelectedNode != null)
                {
                    return this.upperTreeView.SelectedNode.Tag as AspectClassInfo;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Gets the declaration of the currently selected node of the lower pane.
        /// </summary>
        internal DeclarationInfo SelectedJoinPoint
        {
            get
            {
                if (this.lowerTreeView.SelectedNode != null)
                {
                    // Direct cast: every node in the lower tree is expected to be a CodeTreeNode.
                    return ((CodeTreeNode)this.lowerTreeView.SelectedNode).Declaration;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <remarks>Only changes the application state. Does not set any message in the log!</remarks>
        [ExceptionHandler]
        private void ExternalRefresh(object sender, EventArgs e)
        {
            // Matches the Updated event signature. The event may arrive on any thread;
            // InternalRefresh handles moving to the UI thread.
            InternalRefresh();
        }

        private void InternalRefresh()
        {
            // When called off the UI thread, the EventHandler overload is queued through
            // BeginInvoke and this call returns before the refresh actually runs.
            if (this.InvokeRequired)
            {
                Trace.TraceInformation( "BeginInvoke: InternalRefresh");

                this.BeginInvoke(new EventHandler(this.InternalRefresh), null, EventArgs.Empty);
            }
            else
            {
                this.InternalRefresh(null, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Replaces both panes with the message that there are no aspects, hiding the split
        /// container.
        /// </summary>
        private void ShowNoAspectMessage()
        {
            this.splitContainer.Visible = false;
            this.noAspectPanel.Visible = true;
        }

        [ExceptionHandler]
        private void InternalRefresh(object sender, EventArgs e)
        {
            Trace.TraceInformation("Refreshing the aspect browser.");
            // A refresh queued through BeginInvoke can run after the control has been disposed, so
            // it returns before touching any child control.
            if (this.IsDisposed)
            {
                Trace.TraceInformation("Skipping refresh because the control is disposed.");
                return;
            }

            Cursor.Current = Cursors.WaitCursor;

            // Set before the trees are cleared and reloaded, so the AfterSelect events those steps
            // raise do not overwrite selectedNode or rebuild the lower pane.
            this.refreshInProgress = true;

            // Assumes aspects will be found; ShowNoAspectMessage reverses this further down if
            // none are.
            this.splitContainer.Visible = true;
            this.noAspectPanel.Visible = false;

            this.upperTreeView.BeginUpdate();
            this.lowerTreeView.BeginUpdate();

            // Expansion and selection are captured before Clear and applied again to the newly
            // built nodes by LoadState below.
            object upperTreeViewState = this.upperTreeView.SaveState();
            object lowerTreeViewState = this.lowerTreeView.SaveState();

            this.upperTreeView.Nodes.Clear();
            this.lowerTreeView.Nodes.Clear();

            bool aspectPresent = false;
            if (solution != null)
            {
                IList<AspectClassInfo> aspects = this.solution.AspectClasses;
                
                // A null list and an empty list are treated the same: no tree is built and the
                // no-aspect message is shown.
                if (aspects != null && aspects.Count > 0)
                {
                    aspectPresent = true;
                    this.PopulateUpperTreeView(aspects);

                    this.upperTreeView.Sort();
                }
            }
            else
            {
                Trace.TraceInformation("Nothing updated: solution is null.");
            }

            if (!aspectPresent)
            {
                this.ShowNoAspectMessage();
            }

            this.upperTreeView.EndUpdate();
            this.lowerTreeView.EndUpdate();

            // Warning: if no node is present, we may loose the state of the tree 
            // because Selecting indeed triggers an update.
            this.upperTreeView.BeginUpdate();
            this.lowerTreeView.BeginUpdate();

            this.upperTreeView.LoadState(upperTreeViewState);
            // The handlers are called directly because AfterSelect is suppressed while
            // refreshInProgress is set. The upper selection must be restored and handled first,
            // because OnUpperTreeNodeSelected creates the lower nodes that the lower state is then
            // loaded into.
            this.OnUpperTreeNodeSelected((CodeTreeNode)this.upperTreeView.SelectedNode);

            this.lowerTreeView.LoadState(lowerTreeViewState);
            this.OnLowerTreeNodeSelected((CodeTreeNode)this.lowerTreeView.SelectedNode);

            // Automatic expansion runs after LoadState.
            this.lowerTreeView.AutoExpand();
            this.upperTreeView.AutoExpand();
            this.upperTreeView.EndUpdate();
            this.lowerTreeView.EndUpdate();

            // Cleared only after both panes are rebuilt and their state restored; from here on,
            // user selections drive the panes again.
            this.refreshInProgress = false;

            Cursor.Current = Cursors.Default;

            Trace.TraceInformation("Refreshing the aspect browser: finished");
        }

        /// <summary>
        /// Each aspect's effect is added to the node that GetNode returns for its declaration, so
        /// several effects on one declaration share one node. Example with details on: for aspect A
        /// with one advice declared on A and one on method A.M, A's node gets the AspectClassInfo
        /// and an AdviceInfo, and A.M's node gets an AdviceInfo.
        /// </summary>
        private void PopulateUpperTreeView(IList<AspectClassInfo> aspects)
        {
            // Resets the lower pane to show the tree; OnUpperTreeNodeSelected may switch it back
            // to the message panel.
            lowerBrowserPanel.Visible = true;
            messagePanel.Visible = false;

            foreach (AspectClassInfo aspectClassInfo in aspects)
            {
                CodeTreeNode node = this.upperTreeView.GetNode(aspectClassInfo.AspectClassDeclaration);
                node.Effects.Add(aspectClassInfo);

                if (this.showDetails)
                {
                    foreach (AdviceInfo advice in aspectClassInfo.Advices)
                    {
                        CodeTreeNode adviceNode = node;
                        // Advice declared on the aspect class itself goes on the aspect's own node
                        // instead of a separate one.
                        if (!advice.AdviceDeclaration.Equals(aspectClassInfo.AspectClassDeclaration))
                        {
                            adviceNode = this.upperTreeView.GetNode(advice.AdviceDeclaration);
                        }
                        adviceNode.Effects.Add(advice);
                    }
                }
            }

            if (this.showDetails)
            {
                // Colors are applied only in details mode; otherwise the nodes keep the tree's
                // default colors.
                this.upperTreeView.VisitNodes(ColorizeUpperTreeNode);
            }
        }

        /// <summary>
        /// Nodes with no effects, for example intermediate nodes, are shown gray. The mask bits are
        /// combined: a node holding both an aspect class and advice gets Red | Green.
        /// </summary>
        private static void ColorizeUpperTreeNode(CodeTreeNode node)
        {
            if (node.Effects.Count > 0)
            {
                IconMask mask = IconMask.None;
                if (node.Effects.Exists(o => o is AspectClassInfo))
                    mask |= IconMask.Red;
                if (node.Effects.Exists(o => o is AdviceInfo))
                    mask |= IconMask.Green;

                node.IconMask = mask;
                node.ForeColor = Color.Black;
            }
            else
            {
                node.ForeColor = Color.Gray;

            }
        }

        /// <summary>
        /// Red marks aspect instances, green targets and blue join points, combined with OR; a node
        /// holding an instance and a target gets Red | Green. The icon mask is set only in details
        /// mode, but black versus gray text depends only on whether the node has effects.
        /// </summary>
        private void ColorizeLowerTreeNode(CodeTreeNode node)
        {
            if (node.Effects.Count > 0)
            {
                if (this.showDetails)
                {
                    bool hasInstance = node.Effects.Exists(o => o is AspectInstanceInfo);
                    bool hasTarget = node.Effects.Exists(o => o is AspectTargetInfo);
                    bool hasJoinPoint = node.Effects.Exists(o => o is JoinPointInfo);

                    IconMask mask = IconMask.None;
                    if (hasInstance)
                        mask |= IconMask.Red;
                    if (hasTarget)
                        mask |= IconMask.Green;
                    if (hasJoinPoint)
                        mask |= IconMask.Blue;

                    node.IconMask = mask;
                }

                node.ForeColor = Color.Black;
            }
            else
            {
                node.ForeColor = Color.Gray;
            }
        }

        #region tree events
        [ExceptionHandler]
        private void treeTop_MouseClick(object sender, MouseEventArgs e)
        {
            // Right-click first selects the node under the pointer, so the context-menu commands
            // act on the node that was clicked (see SelectedAspect). Setting SelectedNode raises
            // AfterSelect, which rebuilds the lower pane. No menu is shown if the click hits empty
            // space.
            if (e.Button == MouseButtons.Right)
            {
                this.upperTreeView.SelectedNode = this.upperTreeView.GetNodeAt(e.Location);
                if (this.upperTreeView.SelectedNode != null)
                    this.uiService.ShowContextMenu(ContextMenuId.AspectBrowserUpperPane, MousePosition);
            }
        }

        [ExceptionHandler]
        private void treeBottom_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Same as the upper pane: the clicked node becomes the selection, which
                // SelectedJoinPoint reads, before the lower-pane menu opens.
                this.lowerTreeView.SelectedNode = this.lowerTreeView.GetNodeAt(e.Location);
                if (this.lowerTreeView.SelectedNode != null)
                    this.uiService.ShowContextMenu(ContextMenuId.AspectBrowserLowerPane, MousePosition);
            }
        }

        [ExceptionHandler]
        private void treeTop_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Selection changes caused by InternalRefresh are ignored; it replays the selection
            // itself.
            if (this.refreshInProgress)
                return;

            this.selectedNode = (CodeTreeNode)this.upperTreeView.SelectedNode;

            // Lower-pane expansion is saved before the rebuild. LoadState runs after AutoExpand,
            // so the saved state wins over automatic expansion for nodes that exist in both trees.
            object state = this.lowerTreeView.SaveState();
            
            // We do this because in fact we have to two Set collections of nodes to update.
            this.lowerTreeView.BeginUpdate();
            this.OnUpperTreeNodeSelected(this.selectedNode);
            this.lowerTreeView.EndUpdate();

            this.lowerTreeView.BeginUpdate();
            this.lowerTreeView.AutoExpand();
            this.lowerTreeView.LoadState(state);
            this.lowerTreeView.EndUpdate();
        }

        /// <summary>
        /// Goes to the current declaration.
        /// </summary>
        private void NavigateTo(DeclarationInfo declaration)
        {
            // A null position means the declaration cannot be located, and the call does nothing.
            ICodePosition codePosition = this.codeLocationService.GetCodePosition(declaration);
            if (codePosition != null)
                codePosition.NavigateTo();
        }

        [ExceptionHandler]
        private void treeTop_DoubleClick(object sender, EventArgs e)
        {
            CodeTreeNode node = (CodeTreeNode)this.upperTreeView.SelectedNode;

            // Nodes without a declaration are ignored on double-click.
            if (node != null && node.Declaration != null)
            {
                this.NavigateTo(node.Declaration);
            }
        }

        [ExceptionHandler]
        private void treeBottom_DoubleClick(object sender, EventArgs e)
        {
            CodeTreeNode node = (CodeTreeNode)this.lowerTreeView.SelectedNode;

            if (node != null && node.Declaration != null)
            {
                NavigateTo(node.Declaration);
            }
        }

        /// <summary>
        /// When details are on, highlighting is reset, and for each aspect class among the node's
        /// effects, selectedNode and the nodes of all its advice declarations are highlighted. Then
        /// the lower pane is rebuilt from the node's effects: each instance on its target
        /// declaration, each target under it, and in details mode each join point. Advice effects
        /// add only their join points.
        /// </summary>
        private void OnUpperTreeNodeSelected(CodeTreeNode node)
        {
            if (this.showDetails)
            {
                this.upperTreeView.ResetNodeHighlighting();
                
                if (node != null)
                {
                    foreach (object effect in node.Effects)
                    {
                        AspectClassInfo aspectClassInfo =
                            effect as AspectClassInfo;

                        if (aspectClassInfo != null)
                        {
                            this.upperTreeView.HighlightNode(this.selectedNode);
                            foreach (AdviceInfo advice in aspectClassInfo.Advices)
                            {
                                CodeTreeNode adviceNode = this.upperTreeView.GetNode(advice.AdviceDeclaration);
                                this.upperTreeView.HighlightNode(adviceNode);
                            }
                        }
                    }
                }
            }

            // Update the lower pane.
            if (node == null ||
                node.Declaration == null ||
                node.Declaration.Kind != DeclarationKind.Type)
            {
                // Only type declarations fill the lower pane; for anything else a prompt is shown
                // and the previous lower nodes are left in place but hidden.
                this.lowerBrowserPanel.Visible = false;
                this.messagePanel.Visible = true;
                this.messageLabel.Text = "Select an aspect from the list above.";
                this.linkLabel.Visible = false;
                return;
            }
            else
            {
                this.messagePanel.Visible = false;
                this.lowerBrowserPanel.Visible = true;
            }

            this.lowerTreeView.Nodes.Clear();
            foreach (object effect in node.Effects)
            {
                AspectClassInfo aspectClassInfo = effect as AspectClassInfo;
                if (aspectClassInfo != null)
                {
                    // With a limited license, the message panel and edition link replace the lower
                    // tree, but the tree is still built behind it.
                    if (aspectClassInfo.LimitedLicense)
                    {
                        this.lowerBrowserPanel.Visible = false;
                        this.messagePanel.Visible = true;
                        this.messageLabel.Text = "The Professional Edition of PostSharp makes Visual Studio aware of aspects " +
                                        "in your code thanks to the aspect browser and IntelliSense enhancements.";
                        this.linkLabel.Visible = true;
                        this.linkLabel.Text = "Compare features of the Professional Edition.";
                    }

                    foreach (AspectInstanceInfo instanceInfo in aspectClassInfo.Instances)
                    {
                        CodeTreeNode instanceNode =
                            this.lowerTreeView.GetNode(instanceInfo.TargetDeclaration);

                        instanceNode.Effects.Add(instanceInfo);

                        foreach (AspectTargetInfo targetInfo in instanceInfo.Targets)
                        {
                            CodeTreeNode targetNode;
                            // A target on the same declaration as its instance reuses the instance
                            // node. Example: an instance on class C with targets C and C.M yields
                            // C holding the instance and one target, and C.M holding the other
                            // target.
                            if (!targetInfo.TargetDeclaration.Equals(instanceInfo.TargetDeclaration))
                            {
                                targetNode =
                                    this.lowerTreeView.GetNode(targetInfo.TargetDeclaration);
                            }
                            else
                            {
                                targetNode = instanceNode;
                            }

                            targetNode.Effects.Add(targetInfo);

                            if (this.showDetails)
                            {
                                foreach (JoinPointInfo joinPointInfo in targetInfo.JoinPoints)
                                {
                                    CodeTreeNode joinPointNode;
                                    // The same reuse applies to join points whose declaration
                                    // equals their target's declaration.
                                    if (!joinPointInfo.TargetDeclaration.Equals(targetInfo.TargetDeclaration))
                                    {
                                        joinPointNode =
                                            this.lowerTreeView.GetNode(joinPointInfo.TargetDeclaration);
                                    }
                                    else
                                    {
                                        joinPointNode = targetNode;
                                    }

                                    joinPointNode.Effects.Add(joinPointInfo);
                                }
                            }
                        }
                    }
                }
                else
                {
                    AdviceInfo adviceInfo = effect as AdviceInfo;

                    if (adviceInfo != null)
                    {
                        foreach (JoinPointInfo joinPointInfo in adviceInfo.JoinPoints)
                        {
                            CodeTreeNode joinPointNode =
                                this.lowerTreeView.GetNode(joinPointInfo.TargetDeclaration);

                            joinPointNode.Effects.Add(joinPointInfo);
                        }
                    }
                }
            }

            // Colors are applied once all effects are attached, then the tree is sorted so the new
            // nodes follow the current sort order.
            this.lowerTreeView.VisitNodes(ColorizeLowerTreeNode);
            this.lowerTreeView.Sort();
        }

        [ExceptionHandler]
        private void treeBottom_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Ignored during InternalRefresh, which calls OnLowerTreeNodeSelected itself.
            if (this.refreshInProgress)
                return;

            this.selectedNode = (CodeTreeNode)lowerTreeView.SelectedNode;

            upperTreeView.BeginUpdate();
            lowerTreeView.BeginUpdate();

            this.OnLowerTreeNodeSelected(this.selectedNode);

            upperTreeView.EndUpdate();
            lowerTreeView.EndUpdate();
        }

        /// <summary>
        /// Does nothing unless details are on. Highlighting cascades down: an instance highlights
        /// its declaration and its targets, each target highlights its declaration and its join
        /// points, and each join point highlights its declaration below and its advice declaration
        /// above. Example: one instance with one target holding two join points highlights up to
        /// four lower nodes and the advice nodes in the upper pane.
        /// </summary>
        private void OnLowerTreeNodeSelected(CodeTreeNode node)
        {
            if (showDetails)
            {
                // Both panes are wrapped in BeginUpdate because highlights change in both; this
                // nests inside the caller's own BeginUpdate calls.
                upperTreeView.BeginUpdate();
                lowerTreeView.BeginUpdate();

                upperTreeView.ResetNodeHighlighting();
                lowerTreeView.ResetNodeHighlighting();

                if (node != null)
                {
                    foreach (object effect in node.Effects )
                    {
                        AspectInstanceInfo aspectInstanceInfo;
                        AspectTargetInfo aspectTargetInfo;
                        JoinPointInfo joinPointInfo;

                        if ((aspectInstanceInfo = effect as AspectInstanceInfo) != null)
                        {
                            this.ColorizeAspectInstance(aspectInstanceInfo);
                        }
                        else if ((aspectTargetInfo = effect as AspectTargetInfo) != null)
                        {
                            this.ColorizeAspectTarget(aspectTargetInfo);
                        }
                        else if ((joinPointInfo = effect as JoinPointInfo) != null)
                        {
                            this.ColorizeJoinPoint(joinPointInfo);
                        }
                    }
                }

                upperTreeView.EndUpdate();
                lowerTreeView.EndUpdate();
            }
        }

        /// <summary>
        /// A join point links the panes: the lower node where it applies and the upper node of the
        /// advice that produces it.
        /// </summary>
        private void ColorizeJoinPoint(JoinPointInfo joinPoint)
        {
            this.lowerTreeView.HighlightNode(joinPoint.TargetDeclaration);
            this.upperTreeView.HighlightNode(joinPoint.Advice.AdviceDeclaration);
        }

        private void ColorizeAspectTarget(AspectTargetInfo target)
        {
            this.lowerTreeView.HighlightNode(target.TargetDeclaration);

            foreach (JoinPointInfo joinPoint in target.JoinPoints)
            {
                this.ColorizeJoinPoint(joinPoint);
            }
        }

        private void ColorizeAspectInstance(AspectInstanceInfo instance)
        {
            this.lowerTreeView.HighlightNode(instance.TargetDeclaration);

            foreach (AspectTargetInfo target in instance.Targets)
            {
                this.ColorizeAspectTarget(target);
            }        
        }

        /// <summary>
        /// Static handlers, wired in InitializeComponent, that open the linked pages in a browser.
        /// </summary>
        private static void downloadSampleLinkLabel_Click(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.Samples, "AspectBrowser");
        }

        private static void linkLabel_Click(object sender, EventArgs e)
        {
            WebBrowser.OpenUrl(Links.CompareEditions, "AspectBrowser");
        }


        #endregion

        #region Windows Designer section

        /// <summary>
        /// Releases the components container and what was created inside it, including
        /// commonImageList.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: a split container with the upper tree on top and, below it, the lower
        /// tree panel stacked with the message panel, plus a no-aspect panel that fills the
        /// control. Which of these is visible is decided later by InternalRefresh and
        /// OnUpperTreeNodeSelected.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.label1 = new Label();
            this.splitContainer = new SplitContainer();
            this.lowerBrowserPanel = new Panel();
            this.messagePanel = new Panel();
            this.linkLabel = new LinkLabel();
            this.messageLabel = new Label();
            this.commonImageList = new ImageList(components);
            this.noAspectPanel = new Panel();
            this.downloadSampleLinkLabel = new LinkLabel();
            this.noAspectLabel = new Label();
            this.upperTreeView = new CodeTreeView();
            this.lowerTreeView = new CodeTreeView();
            ((ISupportInitialize)(this.splitContainer)).BeginInit();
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
            label1.AutoSize = true;
            label1.FlatStyle = FlatStyle.System;
            label1.Location = new Point(3, 5);
            label1.Name = "label1";
            label1.Size = new Size(77, 13);
            label1.TabIndex = 1;
            label1.Text = "Affected code:";
            label1.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // splitContainer
            // 
            this.splitContainer.Anchor = ((AnchorStyles) ((((AnchorStyles.Top | AnchorStyles.Bottom)
                                                            | AnchorStyles.Left)
                                                           | AnchorStyles.Right)));
            this.splitContainer.Cursor = Cursors.Default;
            this.splitContainer.Location = new Point(0, 0);
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = Orientation.Horizontal;
            // 
            // splitContainer.Panel1
            // 
            this.splitContainer.Panel1.Controls.Add(this.upperTreeView);
            // 
            // splitContainer.Panel2
            // 
            this.splitContainer.Panel2.Controls.Add(this.lowerBrowserPanel);
            this.splitContainer.Panel2.Controls.Add(this.messagePanel);
            this.splitContainer.Size = new Size(323, 689);
            this.splitContainer.SplitterDistance = 400;
            this.splitContainer.TabIndex = 3;
            // 
            // lowerBrowserPanel
            // 
            this.lowerBrowserPanel.Anchor = ((AnchorStyles) ((((AnchorStyles.Top | AnchorStyles.Bottom)
                                                               | AnchorStyles.Left)
                                                              | AnchorStyles.Right)));
            this.lowerBrowserPanel.Controls.Add(label1);
            this.lowerBrowserPanel.Controls.Add(this.lowerTreeView);
            this.lowerBrowserPanel.Location = new Point(0, 0);
            this.lowerBrowserPanel.Name = "lowerBrowserPanel";
            this.lowerBrowserPanel.Size = new Size(323, 282);
            this.lowerBrowserPanel.TabIndex = 3;
            // 
            // messagePanel
            // 
            this.messagePanel.Controls.Add(this.linkLabel);
            this.messagePanel.Controls.Add(this.messageLabel);
            this.messagePanel.Dock = DockStyle.Fill;
            this.messagePanel.Location = new Point(0, 0);
            this.messagePanel.Name = "messagePanel";
            this.messagePanel.Size = new Size(323, 285);
            this.messagePanel.TabIndex = 3;
            this.messagePanel.Visible = false;
            // 
            // linkLabel
            // 
            this.linkLabel.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.linkLabel.Location = new Point(6, 150);
            this.linkLabel.Name = "linkLabel";
            this.linkLabel.Size = new Size(314, 56);
            this.linkLabel.TabIndex = 1;
            this.linkLabel.TabStop = true;
            this.linkLabel.Text = "(Hyperlink)";
            this.linkLabel.Click += new EventHandler(linkLabel_Click);
            // 
            // messageLabel
            // 
            this.messageLabel.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.messageLabel.Location = new Point(3, 8);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new Size(317, 120);
            this.messageLabel.TabIndex = 0;
            this.messageLabel.Text = "(Text)";
            // 
            // commonImageList
            // 
            this.commonImageList.ColorDepth = ColorDepth.Depth8Bit;
            this.commonImageList.ImageSize = new Size(16, 16);
            this.commonImageList.TransparentColor = Color.Transparent;
            // 
            // noAspectPanel
            // 
            this.noAspectPanel.Controls.Add(this.downloadSampleLinkLabel);
            this.noAspectPanel.Controls.Add(this.noAspectLabel);
            this.noAspectPanel.Dock = DockStyle.Fill;
            this.noAspectPanel.Location = new Point(0, 0);
            this.noAspectPanel.Name = "noAspectPanel";
            this.noAspectPanel.Size = new Size(323, 689);
            this.noAspectPanel.TabIndex = 1;
            // 
            // downloadSampleLinkLabel
            // 
            this.downloadSampleLinkLabel.AutoSize = true;
            this.downloadSampleLinkLabel.Location = new Point(9, 50);
            this.downloadSampleLinkLabel.Name = "downloadSampleLinkLabel";
            this.downloadSampleLinkLabel.Size = new Size(154, 13);
            this.downloadSampleLinkLabel.TabIndex = 1;
            this.downloadSampleLinkLabel.TabStop = true;
            this.downloadSampleLinkLabel.Text = "Download a sample application";
            this.downloadSampleLinkLabel.Click += new EventHandler(downloadSampleLinkLabel_Click);
            // 
            // noAspectLabel
            // 
            this.noAspectLabel.Anchor = ((AnchorStyles) ((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right));
            this.noAspectLabel.Location = new Point(9, 13);
            this.noAspectLabel.Name = "noAspectLabel";
            this.noAspectLabel.Size = new Size(311, 33);
            this.noAspectLabel.TabIndex = 0;
            this.noAspectLabel.Text =
                "There is no aspect in the current solution, or the solution has not yet been built.";
            // 
            // upperTreeView
            // 
            this.upperTreeView.Anchor = ((AnchorStyles) ((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)
                                                          | AnchorStyles.Right)));
            this.upperTreeView.Grouping = CodeGrouping.None;
            this.upperTreeView.HideSelection = false;
            this.upperTreeView.Location = new Point(0, 0);
            this.upperTreeView.Margin = new Padding(0);
            this.upperTreeView.Name = "upperTreeView";
            this.upperTreeView.PathSeparator = ".";
            this.upperTreeView.ShowNodeToolTips = true;
            this.upperTreeView.Size = new Size(323, 397);
            this.upperTreeView.Sorted = true;
            this.upperTreeView.SortOrder = CodeSortOrder.Alphabetically;
            this.upperTreeView.TabIndex = 0;
            this.upperTreeView.AfterSelect += new TreeViewEventHandler(this.treeTop_AfterSelect);
            this.upperTreeView.DoubleClick += new EventHandler(this.treeTop_DoubleClick);
            this.upperTreeView.MouseClick += new MouseEventHandler(this.treeTop_MouseClick);
            // 
            // lowerTreeView
            // 
            this.lowerTreeView.Anchor = ((AnchorStyles) ((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)
                                                          | AnchorStyles.Right)));
            this.lowerTreeView.Grouping = CodeGrouping.None;
            this.lowerTreeView.HideSelection = false;
            this.lowerTreeView.Location = new Point(0, 21);
            this.lowerTreeView.Margin = new Padding(0, 3, 0, 0);
            this.lowerTreeView.Name = "lowerTreeView";
            this.lowerTreeView.PathSeparator = ".";
            this.lowerTreeView.ShowNodeToolTips = true;
            this.lowerTreeView.Size = new Size(323, 264);
            this.lowerTreeView.Sorted = true;
            this.lowerTreeView.SortOrder = CodeSortOrder.Alphabetically;
            this.lowerTreeView.TabIndex = 2;
            this.lowerTreeView.AfterSelect += new TreeViewEventHandler(this.treeBottom_AfterSelect);
            this.lowerTreeView.DoubleClick += new EventHandler(this.treeBottom_DoubleClick);
            this.lowerTreeView.MouseClick += new MouseEventHandler(this.treeBottom_MouseClick);
            // 
            // AspectExplorerControl
            // 
            this.BackColor = SystemColors.Control;
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.noAspectPanel);
            this.Name = "AspectExplorerControl";
            this.Size = new Size(323, 689);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer)).EndInit();
            this.splitContainer.ResumeLayout(false);
            this.lowerBrowserPanel.ResumeLayout(false);
            this.lowerBrowserPanel.PerformLayout();
            this.messagePanel.ResumeLayout(false);
            this.noAspectPanel.ResumeLayout(false);
            this.noAspectPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Created in InitializeComponent and disposed in Dispose.
        /// </summary>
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

        #endregion
    }
}

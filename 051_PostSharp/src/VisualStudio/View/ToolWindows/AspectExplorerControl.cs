/*
 * A Windows Forms control that shows two linked trees for a solution. The upper tree lists aspect
 * classes and, when details are on, their advices. The lower tree lists the code affected by the
 * upper selection. Setting Solution subscribes to its Updated event and rebuilds both trees on the
 * UI thread, saving and restoring tree state around the rebuild. Choosing an upper node refills
 * the lower tree from that node's effects; choosing a lower node highlights related nodes in both
 * trees. Services arrive only once the global service provider initializes, and option changes set
 * sort order, grouping and detail mode.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.View.ToolWindows
{
    public class AspectExplorerControl : UserControl
    {
        /// <summary>
        /// Current solution; while it is null every refresh leaves both trees empty.
        /// </summary>
        SolutionInfo solution;
        /// <summary>
        /// Last node chosen in either tree, written by both AfterSelect handlers, so
        /// SelectedDeclaration follows whichever tree was clicked most recently.
        /// </summary>
        CodeTreeNode selectedNode;
        /// <summary>
        /// Copy of the ShowDetails option; when true, advices and join points are added to the
        /// trees and icon masks and highlighting are applied.
        /// </summary>
        bool showDetails;
        /// <summary>
        /// Raised for the whole of InternalRefresh so the AfterSelect handlers return at once while
        /// nodes are cleared and state is reloaded.
        /// </summary>
        bool refreshInProgress;
        /// <summary>
        /// These three services stay null until OnServiceProviderInitialized has run.
        /// </summary>
        IOptionsService optionsService;
        ICodeService codeService;
        IUiService uiService;

        public AspectExplorerControl()
        {
            //
            // Required for Windows Form Designer support
            //
            this.InitializeComponent();


            // Both trees take their images from IconUtils' global list, given this.components, and
            // use image 0 as the default.
            this.upperTreeView.ImageList = IconUtils.GetGlobalImageList(this.components);
            this.upperTreeView.ImageIndex = 0;
            this.lowerTreeView.ImageList = IconUtils.GetGlobalImageList(this.components);
            this.lowerTreeView.ImageIndex = 0;

            // Service lookup is deferred by registering an action that the global provider runs at
            // initialization rather than in the constructor.
            GlobalServiceProvider.AddInitializeAction(new Action<IServiceProvider>(this.OnServiceProviderInitialized));
            

        }

        private void OnServiceProviderInitialized( IServiceProvider site )
        {
            ServiceProviderHelper.GetService(site, out this.optionsService);
            ServiceProviderHelper.GetService(site, out this.codeService);
            ServiceProviderHelper.GetService(site, out this.uiService);

            // The handler is attached and then called once directly so the current options take
            // effect at once; it ignores its sender and event arguments, so nulls are passed.
            this.optionsService.GeneralOptions.Changed += new EventHandler(OnOptionsChanged);
            this.OnOptionsChanged(null, null);
        }




        /// <summary>
        /// Compares each option with what the trees currently use, copies only the changed ones and
        /// rebuilds at most once. For example, if only ShowDetails flips from false to true,
        /// mustRefresh becomes true and a single InternalRefresh repopulates with advices, icons
        /// and highlighting.
        /// </summary>
        void OnOptionsChanged(object sender, EventArgs e)
        {
            IGeneralOptions options = this.optionsService.GeneralOptions;

            bool mustRefresh = false;

            if (this.upperTreeView.SortOrder != options.UpperPanelSortOrder ||
                this.upperTreeView.Grouping != options.UpperPanelGrouping)
            {
                this.upperTreeView.SortOrder = options.UpperPanelSortOrder;
                this.upperTreeView.Grouping = options.UpperPanelGrouping;
                mustRefresh = true;
            }

            if (this.lowerTreeView.SortOrder != options.LowerPanelSortOrder ||
                this.lowerTreeView.Grouping != options.LowerPanelGrouping)
            {
                this.lowerTreeView.SortOrder = options.LowerPanelSortOrder;
                this.lowerTreeView.Grouping = options.LowerPanelGrouping;
                mustRefresh = true;
            }

            if (this.showDetails != options.ShowDetails)
            {
                this.showDetails = options.ShowDetails;
                mustRefresh = true;
            }

            if (mustRefresh)
            {
                this.InternalRefresh();
            }
        }


        /// <summary>
        /// Declaration of the last node chosen in either tree, or null if none has been chosen.
        /// </summary>
        public DeclarationInfo SelectedDeclaration
        {
            get
            {
                if (this.selectedNode != null)
                    return this.selectedNode.Declaration;
                else
                    return null;
            }
        }

        #region Bug fix for Alt key

        /// <summary>
        /// returns that keys are pre-processed
        /// </summary>
        [UIPermission(SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows)]
        protected override bool ProcessDialogChar(char charCode)
        {
            // Space is excluded from mnemonic handling; any other character that matches a
            // mnemonic is consumed and reported as processed.
            if (charCode != (char)Keys.Space && ProcessMnemonic(charCode))
            {
                return true;
            }

            return base.ProcessDialogChar(charCode);
        }

        /// <summary>
        /// set if the IME should be invoked for processing keydown events
        /// </summary>
        protected override bool CanEnableIme
        {
            get
            {
                return true;
            }
        }
        #endregion

        public SolutionInfo Solution
        {
            get { return this.solution; }
            // Unhooks the old solution's Updated event before hooking the new one, then always
            // rebuilds, so assigning null clears both trees.
            set
            {
                if (this.solution != null)
                {
                    this.solution.Updated -= ExternalRefresh;
                }
                this.solution = value;
                if (this.solution != null)
                {
                    this.solution.Updated += ExternalRefresh;
                }
                InternalRefresh();
            }
        }

        /// <summary>
        /// Returns the upper selection's Tag only when it is an AspectClassInfo, and null otherwise
        /// or when nothing is selected.
        /// </summary>
        internal AspectClassInfo SelectedAspect
        {
            get
            {
                if (this.upperTreeView.SelectedNode != null)
                {
                    return this.upperTreeView.SelectedNode.Tag as AspectClassInfo;
                }
                else
                    return null;
            }
        }

        /// <summary>
        /// Declaration of the lower tree's selected node, or null when nothing is selected there.
        /// </summary>
        internal DeclarationInfo SelectedJoinPoint
        {
            get
            {
                if (this.lowerTreeView.SelectedNode != null)
                    return ((CodeTreeNode)this.lowerTreeView.SelectedNode).Declaration;
                else
                    return null;
            }
        }

        /// <summary>
        /// Handler for the solution's Updated event; it goes through InternalRefresh() so calls
        /// from another thread are marshalled.
        /// </summary>
        [ExceptionHandler]
        void ExternalRefresh(object sender, EventArgs e)
        {
            InternalRefresh();
        }



        void InternalRefresh()
        {
            // Off the UI thread, BeginInvoke queues the two-argument overload and returns without
            // waiting for the rebuild.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new EventHandler(InternalRefresh), new object[] { null, EventArgs.Empty });
                return;
            }

            InternalRefresh(null, EventArgs.Empty);
        }


        [ExceptionHandler]
        void InternalRefresh(object sender, EventArgs e)
        {
            // A queued refresh may run after the control has been disposed, so it does nothing
            // then.
            if (this.IsDisposed) return;

            Cursor.Current = Cursors.WaitCursor;

            // Set before the nodes are cleared so selection changes caused by Clear and LoadState
            // are not handled as user clicks.
            this.refreshInProgress = true;

            this.upperTreeView.BeginUpdate();
            this.lowerTreeView.BeginUpdate();

            // State is captured before Clear, because the rebuilt nodes are new objects and only
            // the saved state can restore expansion and selection.
            object upperState = this.upperTreeView.SaveState();
            object lowerState = this.lowerTreeView.SaveState();


            this.upperTreeView.Nodes.Clear();
            this.lowerTreeView.Nodes.Clear();

            // With no solution, or AspectClasses null, the upper tree stays empty; the lower tree
            // is cleared in either case.
            if (this.solution != null)
            {
                IList<AspectClassInfo> aspects = this.solution.AspectClasses;
                if (aspects != null)
                {
                    this.PopulateUpperTreeView(aspects);
                    this.upperTreeView.Sort();
                }


            }

            this.upperTreeView.EndUpdate();
            this.lowerTreeView.EndUpdate();

            // A second update batch wraps the restore phase that follows population.
            this.upperTreeView.BeginUpdate();
            this.lowerTreeView.BeginUpdate();

            this.upperTreeView.LoadState(upperState);
            // Because AfterSelect is suppressed, the selection effects are applied by hand. The
            // upper selection is applied first because it clears and refills the lower tree; the
            // lower state can only be reloaded onto those new nodes after that.
            this.OnUpperTreeNodeSelected((CodeTreeNode)this.upperTreeView.SelectedNode);

            this.lowerTreeView.LoadState(lowerState);
            this.OnLowerTreeNodeSelected((CodeTreeNode)this.lowerTreeView.SelectedNode);

            this.lowerTreeView.AutoExpand();
            this.upperTreeView.AutoExpand();

            this.upperTreeView.EndUpdate();
            this.lowerTreeView.EndUpdate();

            // Cleared only after every restore step, so handlers stay suppressed until the trees
            // are consistent.
            refreshInProgress = false;
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Adds each aspect as an effect on its class declaration's node. In detail mode an advice
        /// shares that node when declared on the class itself, or goes to its own node. Example:
        /// aspect A with one advice on A and one on A.M gives A's node [A, advice1] and A.M's node
        /// [advice2].
        /// </summary>
        private void PopulateUpperTreeView(IList<AspectClassInfo> aspects)
        {
            foreach (AspectClassInfo aspect in aspects)
            {
                CodeTreeNode aspectClassNode = this.upperTreeView.GetNode(aspect.AspectClassDeclaration);
                aspectClassNode.Effects.Add(aspect);

                if (this.showDetails)
                {
                    foreach (AdviceInfo advice in aspect.Advices)
                    {
                        CodeTreeNode adviceNode = aspectClassNode;
                        
                        if (!advice.AdviceDeclaration.Equals(aspect.AspectClassDeclaration))
                            adviceNode = this.upperTreeView.GetNode(advice.AdviceDeclaration);
                        adviceNode.Effects.Add(advice);
                    }
                }
            }

            // Icons and colors for the upper tree are applied only in detail mode.
            if (this.showDetails)
                this.upperTreeView.VisitNodes(new VisitCodeTreeNodeCallback(ColorizeUpperTreeNode));
        }

        /// <summary>
        /// Sets the icon mask to red for an aspect class and green for an advice, combining both
        /// when a node holds both kinds. Nodes holding no effect are drawn gray.
        /// </summary>
        static void ColorizeUpperTreeNode(CodeTreeNode node)
        {
            if (node.Effects.Count > 0)
            {
                IconMask iconMask = IconMask.None;

                if (node.Effects.Exists(delegate(object o) { return o is AspectClassInfo; }))
                    iconMask |= IconMask.Red;
                
                if (node.Effects.Exists(delegate(object o) { return o is AdviceInfo; }))
                    iconMask |= IconMask.Green;

                node.IconMask = iconMask;

                node.ForeColor = Color.Black;
            }
            else
            {
                node.ForeColor = Color.Gray;
            }
        }

        /// <summary>
        /// Nodes with effects are drawn black and nodes without are gray. Only in detail mode is
        /// the icon mask set: red for an aspect instance, green for a target and blue for a join
        /// point. A node holding an instance and a join point gets red and blue.
        /// </summary>
        private void ColorizeLowerTreeNode(CodeTreeNode node)
        {
            if (node.Effects.Count > 0)
            {
                if (showDetails)
                {
                    bool hasInstance = node.Effects.Exists(delegate(object o) { return o is AspectInstanceInfo; });
                    bool hasTarget = node.Effects.Exists(delegate(object o) { return o is AspectTargetInfo; });
                    bool hasJoinPoint = node.Effects.Exists(delegate(object o) { return o is JoinPointInfo; });

                    IconMask iconMask = IconMask.None;

                    if (hasInstance)
                        iconMask |= IconMask.Red;
                    if (hasTarget)
                        iconMask |= IconMask.Green;
                    if (hasJoinPoint)
                        iconMask |= IconMask.Blue;

                    node.IconMask = iconMask;
                }


                node.ForeColor = Color.Black;
            }
            else
            {
                node.ForeColor = Color.Gray;
            }
        }

        #region blob

        [ExceptionHandler]
        private void treeTop_MouseClick(object sender, MouseEventArgs e)
        {
            // A right-click first selects the node under the pointer, so the context menu acts on
            // that node, as SelectedAspect reads the selection.
            if (e.Button == MouseButtons.Right)
            {
                this.upperTreeView.SelectedNode = this.upperTreeView.GetNodeAt(e.Location);

                // GetNodeAt returns null over empty space, and then no menu is shown.
                if (this.upperTreeView.SelectedNode != null)
                {
                    // Show context menu
                    uiService.ShowContextMenu(ContextMenuId.AspectBrowserUpperPane, Control.MousePosition);
                }

            }
        }


        [ExceptionHandler]
        private void treeBottom_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Same as the upper pane: a right-click selects the node under the pointer before
                // its menu opens.
                this.lowerTreeView.SelectedNode = this.lowerTreeView.GetNodeAt(e.Location);

                
                if (this.lowerTreeView.SelectedNode != null)
                {
                    // Show context menu
                    uiService.ShowContextMenu(ContextMenuId.AspectBrowserLowerPane, Control.MousePosition);
                }
            }
        }




        /// <summary>
        /// Records the upper selection and rebuilds the lower tree from it, carrying the lower
        /// tree's state across the rebuild.
        /// </summary>
        [ExceptionHandler]
        private void treeTop_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (this.refreshInProgress)
                return;
            
            this.selectedNode = (CodeTreeNode)this.upperTreeView.SelectedNode;

            // Saved before OnUpperTreeNodeSelected clears the lower tree.
            object state = this.lowerTreeView.SaveState();
            
            this.lowerTreeView.BeginUpdate();

            this.OnUpperTreeNodeSelected(this.selectedNode);

            this.lowerTreeView.EndUpdate();

            this.lowerTreeView.BeginUpdate();
            // Here AutoExpand runs before LoadState, the reverse of the order used in
            // InternalRefresh.
            this.lowerTreeView.AutoExpand();
            this.lowerTreeView.LoadState(state);
            this.lowerTreeView.EndUpdate();
        }


        [ExceptionHandler]
        private void treeTop_DoubleClick(object sender, EventArgs e)
        {
            CodeTreeNode node = (CodeTreeNode)this.upperTreeView.SelectedNode;
            // Nodes without a declaration are ignored on double-click.
            if (node != null && node.Declaration != null)
                this.codeService.NavigateTo(node.Declaration);
        }

        [ExceptionHandler]
        private void treeBottom_DoubleClick(object sender, EventArgs e)
        {
            CodeTreeNode node = (CodeTreeNode)this.lowerTreeView.SelectedNode;
            if (node != null && node.Declaration != null)
                this.codeService.NavigateTo(node.Declaration);
        }



        /// <summary>
        /// In detail mode it first resets upper highlighting and highlights the aspect's advice
        /// nodes. Then it rebuilds the lower tree. An aspect adds each instance on its target
        /// declaration, each target on its own node or the instance's node, and in detail mode each
        /// join point likewise. An advice adds its join points directly.
        /// </summary>
        void OnUpperTreeNodeSelected(CodeTreeNode node)
        {
            // Refresh the previews
            if (this.showDetails)
            {
                this.upperTreeView.ResetNodeHighlighting();

                if (node != null)
                {
                    foreach (object effect in node.Effects)
                    {
                        AspectClassInfo aspect = effect as AspectClassInfo;
                        if (aspect != null)
                        {
                            this.upperTreeView.HighlightNode(selectedNode);
                            // Each advice of the selected aspect is found by its declaration and
                            // highlighted in the upper tree.
                            foreach (AdviceInfo advice in aspect.Advices)
                            {
                                CodeTreeNode node2 = this.upperTreeView.GetNode(advice.AdviceDeclaration);
                                this.upperTreeView.HighlightNode(node2);
                            }
                        }
                    }
                }
            }

            // Refresh the lower tree node view
            this.lowerTreeView.Nodes.Clear();

            // With nothing selected above, the lower tree is left empty.
            if (node == null)
                return;


            foreach (object effect in node.Effects)
            {
                AspectClassInfo aspect = effect as AspectClassInfo;
                if (aspect != null)
                {
                    foreach (AspectInstanceInfo instance in aspect.Instances)
                    {
                        CodeTreeNode instanceNode = this.lowerTreeView.GetNode(instance.TargetDeclaration);
                        instanceNode.Effects.Add(instance);

                        foreach (AspectTargetInfo target in instance.Targets)
                        {
                            CodeTreeNode targetNode;
                            // A target on the instance's own declaration shares the instance's
                            // node, so one node can hold an instance, a target and join points.
                            if (!target.TargetDeclaration.Equals(instance.TargetDeclaration))
                                targetNode = this.lowerTreeView.GetNode(target.TargetDeclaration);
                            else
                                targetNode = instanceNode;
                            targetNode.Effects.Add(target);

                            if (this.showDetails)
                            {
                                foreach (JoinPointInfo joinPoint in target.JoinPoints)
                                {
                                    CodeTreeNode joinPointNode;
                                    if (!joinPoint.TargetDeclaration.Equals(target.TargetDeclaration))
                                        joinPointNode = this.lowerTreeView.GetNode(joinPoint.TargetDeclaration);
                                    else
                                        joinPointNode = targetNode;
                                    joinPointNode.Effects.Add(joinPoint);

                                }
                            }

                        }
                    }
                }
                else
                {
                    AdviceInfo advice = effect as AdviceInfo;
                    if (advice != null)
                    {
                        foreach (JoinPointInfo joinPoint in advice.JoinPoints)
                        {
                            CodeTreeNode joinPointNode = this.lowerTreeView.GetNode(joinPoint.TargetDeclaration);
                            joinPointNode.Effects.Add(joinPoint);
                        }
                    }

                }
            }

            // Colors are applied only after all effects are gathered, because they depend on every
            // kind a node holds; the tree is sorted afterwards.
            this.lowerTreeView.VisitNodes(new VisitCodeTreeNodeCallback(this.ColorizeLowerTreeNode));
            this.lowerTreeView.Sort();
        }
        #endregion
        #region blob

        CodeTreeView upperTreeView;




        CodeTreeView lowerTreeView;




        /// <summary>
        /// Records the lower selection and highlights related nodes, ignoring events raised during
        /// a refresh.
        /// </summary>
        [ExceptionHandler]
        private void treeBottom_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (this.refreshInProgress)
                return;

            this.selectedNode = (CodeTreeNode)this.lowerTreeView.SelectedNode;

            this.upperTreeView.BeginUpdate();
            this.lowerTreeView.BeginUpdate();

            this.OnLowerTreeNodeSelected(this.selectedNode);

            this.upperTreeView.EndUpdate();
            this.lowerTreeView.EndUpdate();
        }

        /// <summary>
        /// Does nothing unless details are shown. It resets highlighting in both trees and then
        /// highlights by effect kind; each continue makes sure an effect is handled as one kind
        /// only.
        /// </summary>
        void OnLowerTreeNodeSelected(CodeTreeNode node)
        {
            if (this.showDetails)
            {
                this.upperTreeView.BeginUpdate();
                this.lowerTreeView.BeginUpdate();

                this.upperTreeView.ResetNodeHighlighting();
                this.lowerTreeView.ResetNodeHighlighting();

                if (node != null)
                {
                    foreach (object effect in node.Effects)
                    {
                        AspectInstanceInfo instance;
                        AspectTargetInfo target;
                        JoinPointInfo joinPoint;

                        instance = effect as AspectInstanceInfo;
                        if (instance != null)
                        {
                            ColorizeAspectInstance(instance);
                            continue;
                        }
                        target = effect as AspectTargetInfo;
                        if (target != null)
                        {
                            ColorizeAspectTarget(target);
                            continue;
                        }

                        joinPoint = effect as JoinPointInfo;
                        if (joinPoint != null)
                        {
                            ColorizeJoinPoint(joinPoint);
                            continue;
                        }
                    }
                }

                this.upperTreeView.EndUpdate();
                this.lowerTreeView.EndUpdate();
            }
        }

        /// <summary>
        /// Highlights the join point's own declaration below and the declaration of the advice that
        /// produced it above.
        /// </summary>
        private void ColorizeJoinPoint(JoinPointInfo joinPoint)
        {
            this.lowerTreeView.HighlightNode(joinPoint.TargetDeclaration);


            this.upperTreeView.HighlightNode(joinPoint.Advice.AdviceDeclaration);
        }


        /// <summary>
        /// Highlights the target and each of its join points, so the related advices light up in
        /// the upper tree as well.
        /// </summary>
        private void ColorizeAspectTarget(AspectTargetInfo target)
        {
            this.lowerTreeView.HighlightNode(target.TargetDeclaration);


            foreach (JoinPointInfo joinPoint in target.JoinPoints)
            {
                ColorizeJoinPoint(joinPoint);
            }
        }

        /// <summary>
        /// Highlights the instance's declaration, then each of its targets and their join points,
        /// so choosing an instance marks everything it affects in both trees.
        /// </summary>
        private void ColorizeAspectInstance(AspectInstanceInfo instance)
        {
            this.lowerTreeView.HighlightNode(instance.TargetDeclaration);



            foreach (AspectTargetInfo target in instance.Targets)
            {
                ColorizeAspectTarget(target);
            }
        }



        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Container handed to the image list and to IconUtils; Dispose disposes it together with
        /// the control.
        /// </summary>
        private IContainer components;
        private Label label1;
        private SplitContainer splitContainer1;
        private ImageList commonImageList;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The upper tree fills the top panel of a horizontal split. The label and lower tree sit
        /// in the bottom panel. This is also where the click, double-click and select handlers are
        /// attached to both trees.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.upperTreeView = new CodeTreeView();
            this.label1 = new Label();
            this.lowerTreeView = new CodeTreeView();
            this.splitContainer1 = new SplitContainer();
            this.commonImageList = new ImageList(this.components);
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // upperTreeView
            // 
            this.upperTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.upperTreeView.HideSelection = false;
            this.upperTreeView.Location = new Point(0, 0);
            this.upperTreeView.Margin = new Padding(0);
            this.upperTreeView.Name = "upperTreeView";
            this.upperTreeView.Size = new Size(323, 397);
            this.upperTreeView.TabIndex = 0;
            this.upperTreeView.MouseClick += new MouseEventHandler(this.treeTop_MouseClick);
            this.upperTreeView.DoubleClick += new EventHandler(this.treeTop_DoubleClick);
            this.upperTreeView.AfterSelect += new TreeViewEventHandler(this.treeTop_AfterSelect);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.FlatStyle = FlatStyle.System;
            this.label1.Location = new Point(3, 4);
            this.label1.Name = "label1";
            this.label1.Size = new Size(77, 13);
            this.label1.TabIndex = 1;
            this.label1.Text = "Affected code:";
            this.label1.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // lowerTreeView
            // 
            this.lowerTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lowerTreeView.HideSelection = false;
            this.lowerTreeView.Location = new Point(0, 25);
            this.lowerTreeView.Margin = new Padding(0, 3, 0, 0);
            this.lowerTreeView.Name = "lowerTreeView";
            this.lowerTreeView.Size = new Size(323, 257);
            this.lowerTreeView.TabIndex = 2;
            this.lowerTreeView.MouseClick += new MouseEventHandler(this.treeBottom_MouseClick);
            this.lowerTreeView.DoubleClick += new EventHandler(this.treeBottom_DoubleClick);
            this.lowerTreeView.AfterSelect += new TreeViewEventHandler(this.treeBottom_AfterSelect);
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.splitContainer1.Cursor = Cursors.Default;
            this.splitContainer1.Location = new Point(0, 0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = Orientation.Horizontal;
            this.splitContainer1.Panel1.Controls.Add(this.upperTreeView);
            this.splitContainer1.Panel2.Controls.Add(this.label1);
            this.splitContainer1.Panel2.Controls.Add(this.lowerTreeView);
            this.splitContainer1.Size = new Size(323, 689);
            this.splitContainer1.SplitterDistance = 400;
            this.splitContainer1.TabIndex = 3;
            // 
            // commonImageList
            // 
            this.commonImageList.ColorDepth = ColorDepth.Depth8Bit;
            this.commonImageList.ImageSize = new Size(16, 16);
            this.commonImageList.TransparentColor = Color.Transparent;
            // 
            // AspectExplorerControl
            // 
            this.BackColor = SystemColors.Control;
            this.Controls.Add(this.splitContainer1);
            this.Name = "AspectExplorerControl";
            this.Size = new Size(323, 689);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            this.splitContainer1.Panel2.PerformLayout();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}

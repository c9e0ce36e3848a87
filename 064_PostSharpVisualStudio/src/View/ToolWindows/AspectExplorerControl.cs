/*
 * Displays aspects from a solution in two linked Windows Forms trees. The upper tree lists aspect
 * classes and, when details are on, their advices; the lower tree shows the code affected by the
 * upper selection. Services are fetched only once the global service provider initializes. From
 * then on, option changes and the solution's Updated event trigger InternalRefresh, which moves to
 * the UI thread, saves each tree's state, rebuilds the trees and restores the state.
 * refreshInProgress stops the AfterSelect handlers from running while a refresh restores selection
 * itself, so the lower tree is rebuilt exactly once per refresh.
 */
using System;
using System.Collections.Generic;

using System.ComponentModel;
using System.Security.Permissions;
using System.Windows.Forms;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.VisualStudio.Utils;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Aspects;
using System.Drawing;
using System.Diagnostics;

namespace PostSharp.VisualStudio.View.ToolWindows
{
  public class AspectExplorerControl : UserControl
  {
    /// <summary>
    /// Current solution; the Solution setter keeps the Updated subscription on whichever instance
    /// is held here.
    /// </summary>
    SolutionInfo solution;
    /// <summary>
    /// Last node selected in either tree, written by both AfterSelect handlers and read by
    /// SelectedDeclaration and OnUpperTreeNodeSelected.
    /// </summary>
    CodeTreeNode selectedNode;
    /// <summary>
    /// Mirrors the ShowDetails option; when true, advices, join points, icon masks and cross-tree
    /// highlighting are produced.
    /// </summary>
    bool showDetails;
    /// <summary>
    /// True only during InternalRefresh, so the AfterSelect handlers skip the selection changes
    /// that LoadState causes.
    /// </summary>
    bool refreshInProgress;
    IOptionsService optionsService;
    ICodeService codeService;
    IUiService uiService;

    private IContainer components = null;
    private CodeTreeView upperTreeView;
    private Label label1;
    private CodeTreeView lowerTreeView;
    private SplitContainer splitContainer1;
    private ImageList commonImageList;

    public AspectExplorerControl()
    {
      this.InitializeComponent();

      // Both trees use the same global image list, with image 0 as the default node icon.
      this.upperTreeView.ImageList = IconUtils.GetGlobalImageList(this.components);
      this.upperTreeView.ImageIndex = 0;
      this.lowerTreeView.ImageList = IconUtils.GetGlobalImageList(this.components);
      this.lowerTreeView.ImageIndex = 0;

      // we cannot use MEF imports to get the services here, because know of a case when MEF raised an exception in this scenario:
      // MEF tries to initialize the control for the the visual studio designer, it throws an exception which crashes devenv.exe.
      GlobalServiceProvider.AddInitializeAction(OnServiceProviderInitialized);
    }

    /// <summary>
    /// Runs once the global provider is available. It stores the services, subscribes to option
    /// changes and then calls OnOptionsChanged directly so the current options are applied at once.
    /// </summary>
    private void OnServiceProviderInitialized(IServiceProvider site)
    {
      // The context-menu and double-click handlers use uiService and codeService, so they rely on
      // this method having run.
      ServiceProviderHelper.GetService(site, out optionsService);
      ServiceProviderHelper.GetService(site, out codeService);
      ServiceProviderHelper.GetService(site, out uiService);

      optionsService.GeneralOptions.Changed += OnOptionsChanged;
      OnOptionsChanged(null, null);
    }

    /// <summary>
    /// Each setting group is compared with the tree's current value, and the trees are rebuilt only
    /// if something differs. For example, changing only the lower grouping sets changed, and both
    /// trees are repopulated.
    /// </summary>
    private void OnOptionsChanged(object sender, EventArgs e)
    {
      IGeneralOptions options = optionsService.GeneralOptions;
      bool changed = false;

      if (upperTreeView.SortOrder != options.UpperPanelSortOrder || upperTreeView.Grouping != options.UpperPanelGrouping)
      {
        upperTreeView.SortOrder = options.UpperPanelSortOrder;
        upperTreeView.Grouping = options.UpperPanelGrouping;
        changed = true;
      }
          

      if (lowerTreeView.SortOrder != options.LowerPanelSortOrder || lowerTreeView.Grouping != options.LowerPanelGrouping)
      {
        lowerTreeView.SortOrder = options.LowerPanelSortOrder;
        lowerTreeView.Grouping = options.LowerPanelGrouping;
        changed = true;
      }

      if (this.showDetails != options.ShowDetails)
      {
        this.showDetails = options.ShowDetails;
        changed = true;
      }

      if (changed)
        this.InternalRefresh();
    }

    /// <summary>
    /// Follows whichever tree was selected last, because both AfterSelect handlers overwrite
    /// selectedNode.
    /// </summary>
    public DeclarationInfo SelectedDeclaration
    {
      get
      {
        if ( selectedNode != null )
          return selectedNode.Declaration;
        else
          return null;
      }
    }

    [UIPermission(SecurityAction.LinkDemand, Window = UIPermissionWindow.AllWindows)]
    protected override bool ProcessDialogChar(char charCode)
    {
      if (charCode != ' ' && ProcessMnemonic(charCode))
      {
        return true;
      }

      return base.ProcessDialogChar(charCode);
    }

    protected override bool CanEnableIme
    {
      get { return true; }
    }


    public SolutionInfo Solution
    {
      get
      {
        return solution;
      }
      // Unsubscribe from the previous solution first so its Updated events no longer refresh this
      // control; a null value refreshes the trees to empty.
      set
      {
        if ( solution != null )
          solution.Updated -= ExternalRefresh;
        
        solution = value;

        if (solution != null)
        {
          Trace.TraceInformation("AspectExplorerControl now has a Solution!");
          solution.Updated += ExternalRefresh;
        }
        else
          Trace.TraceWarning("AspectExplorerControl: setting Solution to null!");

        this.InternalRefresh();
      }
    }

    internal AspectClassInfo SelectedAspect
    {
      get
      {
        // Null when nothing is selected or when the selected node's Tag is not an AspectClassInfo.
        return this.upperTreeView.SelectedNode == null ? null : this.upperTreeView.SelectedNode.Tag as AspectClassInfo;
      }
    }

    internal DeclarationInfo SelectedJoinPoint
    {
      get
      {
        // Casts the lower selection to CodeTreeNode, so a node of any other type would throw
        // InvalidCastException.
        return this.lowerTreeView.SelectedNode == null ? null : ((CodeTreeNode)this.lowerTreeView.SelectedNode).Declaration;
      }
    }

    [ExceptionHandler]
    private void ExternalRefresh(object sender, EventArgs e)
    {
      InternalRefresh();
    }

    private void InternalRefresh()
    {
      // Off the UI thread, the two-argument overload is queued with BeginInvoke and this call
      // returns before the refresh runs. The EventHandler cast selects that overload.
      if (this.InvokeRequired)
      {
        Trace.TraceInformation("BeginInvoke: InternalRefresh");
        this.BeginInvoke( (EventHandler) InternalRefresh, null, EventArgs.Empty);
        return;
      }
      else
      {
        InternalRefresh(null, EventArgs.Empty);
        return;
      }

    }

    [ExceptionHandler]
    private void InternalRefresh(object sender, EventArgs e)
    {
      Trace.TraceInformation("Refreshing the aspect browser.");

      // A refresh queued by BeginInvoke can run after the control has been disposed, so this check
      // stops it from touching dead trees.
      if (this.IsDisposed)
      {
        Trace.TraceInformation("Skipping refresh because the control is disposed.");
        return;
      }

      Cursor.Current = Cursors.WaitCursor;

      // While set, the LoadState calls below change selection without triggering the AfterSelect
      // handlers; the refresh calls OnUpperTreeNodeSelected and OnLowerTreeNodeSelected explicitly
      // instead.
      refreshInProgress = true;

      this.upperTreeView.BeginUpdate();
      this.lowerTreeView.BeginUpdate();

      // State is captured before the nodes are cleared so expansion and selection can be reapplied
      // to the rebuilt nodes.
      object upperCookie = this.upperTreeView.SaveState();
      object lowerCookie = this.lowerTreeView.SaveState();

      this.upperTreeView.Nodes.Clear();
      this.lowerTreeView.Nodes.Clear();

      // With no solution, or with null AspectClasses, both trees stay empty after the clear.
      if (solution != null)
      {
        IList<AspectClassInfo> aspects = solution.AspectClasses;

        if (aspects != null)
        {

          this.PopulateUpperTreeView(aspects);

          this.upperTreeView.Sort();
        }
      }
      else
        Trace.TraceInformation("Nothing updated: solution is null.");

      // Closes the population batch and opens a second one for restoring state, highlighting and
      // auto-expansion.
      this.upperTreeView.EndUpdate();
      this.lowerTreeView.EndUpdate();
      this.upperTreeView.BeginUpdate();
      this.lowerTreeView.BeginUpdate();

      this.upperTreeView.LoadState(upperCookie);
      // The upper selection must be restored first, because OnUpperTreeNodeSelected rebuilds the
      // lower tree from it. Only after that can the lower state be reapplied to the new lower
      // nodes.
      this.OnUpperTreeNodeSelected((CodeTreeNode)this.upperTreeView.SelectedNode);

      this.lowerTreeView.LoadState(lowerCookie);
      this.OnLowerTreeNodeSelected((CodeTreeNode)this.lowerTreeView.SelectedNode);

      this.lowerTreeView.AutoExpand();

      this.upperTreeView.AutoExpand();
      this.upperTreeView.EndUpdate();
      this.lowerTreeView.EndUpdate();

      refreshInProgress = false;

      Cursor.Current = Cursors.Default;
      Trace.TraceInformation("Refreshing the aspect browser: finished");
      return;
    }

    /// <summary>
    /// Each aspect is added to the Effects of the node GetNode returns for its class declaration.
    /// With details on, each advice is added as well; node moves to an advice's own declaration
    /// only when that differs from the aspect class declaration.
    /// </summary>
    private void PopulateUpperTreeView(IList<AspectClassInfo> aspects)
    {
      foreach (AspectClassInfo aspect in aspects)
      {
        CodeTreeNode node = this.upperTreeView.GetNode(aspect.AspectClassDeclaration);

        node.Effects.Add(aspect);
        
        // populate advice nodes
        if (this.showDetails)
        {
          foreach (AdviceInfo advice in aspect.Advices)
          {
            if (!advice.AdviceDeclaration.Equals(aspect.AspectClassDeclaration) )
              node = this.upperTreeView.GetNode(advice.AdviceDeclaration);

            node.Effects.Add(advice);
          }
        }
      }

      // Icon masks and grey text are applied only in detail mode; otherwise the nodes keep their
      // default look.
      if ( this.showDetails )
        this.upperTreeView.VisitNodes(ColorizeUpperTreeNode);
    }

    /// <summary>
    /// A node with effects gets black text and a mask built from them: red for an aspect class,
    /// green for an advice, so a node holding both gets Red|Green. A node without effects is
    /// greyed.
    /// </summary>
    private static void ColorizeUpperTreeNode(CodeTreeNode node)
    {
      if ( node.Effects.Count > 0 )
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
        node.ForeColor = Color.Gray;
    }

    /// <summary>
    /// Same scheme for the lower tree: red for an aspect instance, green for an aspect target, blue
    /// for a join point. Without details only the text colour is set, so the mask stays as it was.
    /// </summary>
    private void ColorizeLowerTreeNode(CodeTreeNode node)
    {
      if ( node.Effects.Count > 0 )
      {
        if ( this.showDetails )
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
        node.ForeColor = Color.Gray;
    }

    [ExceptionHandler]
    private void treeTop_MouseClick(object sender, MouseEventArgs e)
    {
      // The node under the pointer is selected first so that commands reading SelectedAspect see
      // the clicked node. No menu opens over empty space.
      if (e.Button == MouseButtons.Right)
      {
        this.upperTreeView.SelectedNode = this.upperTreeView.GetNodeAt(e.Location);

        if (this.upperTreeView.SelectedNode != null)
        {
          this.uiService.ShowContextMenu(ContextMenuId.AspectBrowserUpperPane, Control.MousePosition);
        }
      }
    }

    [ExceptionHandler]
    private void treeBottom_MouseClick(object sender, MouseEventArgs e)
    {
      // Same as the upper pane, but commands reading SelectedJoinPoint see the clicked lower node.
      if (e.Button == MouseButtons.Right)
      {
        this.lowerTreeView.SelectedNode = this.lowerTreeView.GetNodeAt(e.Location);

        if (this.lowerTreeView.SelectedNode != null)
        {
          this.uiService.ShowContextMenu(ContextMenuId.AspectBrowserLowerPane, Control.MousePosition);
        }
      }
    }

    [ExceptionHandler]
    private void treeTop_AfterSelect(object sender, TreeViewEventArgs e)
    {
      // Selection changes during a refresh are handled by InternalRefresh itself.
      if  (refreshInProgress)
        return;

      this.selectedNode = (CodeTreeNode) this.upperTreeView.SelectedNode;

      // The lower tree's state is saved before it is rebuilt and reloaded after AutoExpand, so the
      // user's previous expansion and selection override the automatic expansion.
      object cookie = this.lowerTreeView.SaveState();

      this.lowerTreeView.BeginUpdate();
      this.OnUpperTreeNodeSelected(this.selectedNode);
      this.lowerTreeView.EndUpdate();
      this.lowerTreeView.BeginUpdate();
      this.lowerTreeView.AutoExpand();
      this.lowerTreeView.LoadState(cookie);
      this.lowerTreeView.EndUpdate();
    }

    [ExceptionHandler]
    private void treeTop_DoubleClick(object sender, EventArgs e)
    {
      CodeTreeNode node = (CodeTreeNode)this.upperTreeView.SelectedNode;
      // Nodes without a declaration are ignored.
      if (node != null && node.Declaration != null)
      {
        this.codeService.NavigateTo(node.Declaration);
      }
    }

    [ExceptionHandler]
    private void treeBottom_DoubleClick(object sender, EventArgs e)
    {
      CodeTreeNode node = (CodeTreeNode)this.lowerTreeView.SelectedNode;
      if (node != null && node.Declaration != null)
      {
        this.codeService.NavigateTo(node.Declaration);
      }

    }

    /// <summary>
    /// Rebuilds the lower tree from the selected upper node's effects. For an aspect class, each
    /// instance, target and, in detail mode, join point is added to the node of its target
    /// declaration. A target or join point that shares its parent's declaration reuses the parent's
    /// node. For an advice, its join points are added directly.
    /// </summary>
    private void OnUpperTreeNodeSelected(CodeTreeNode node)
    {

      if (this.showDetails)
      {
        // In detail mode, the selected aspect class and the nodes of all its advices are
        // highlighted, after earlier highlighting is cleared.
        this.upperTreeView.ResetNodeHighlighting();

        if ( node != null )
        {
          foreach (object effect in node.Effects)
          {
            AspectClassInfo aspect = effect as AspectClassInfo;
            if (aspect != null)
            {
              this.upperTreeView.HighlightNode(this.selectedNode);

              foreach (AdviceInfo advice in aspect.Advices )
              {
                CodeTreeNode adviceNode = this.upperTreeView.GetNode( advice.AdviceDeclaration );
                this.upperTreeView.HighlightNode(adviceNode);
              }
            }
          }
        }
      }

      // Cleared before the null check, so deselecting the upper tree leaves the lower tree empty.
      this.lowerTreeView.Nodes.Clear();
      if ( node == null )
        return;

      foreach (object effect in node.Effects)
      {
        AspectClassInfo aspect = effect as AspectClassInfo;
        if ( aspect != null )
        {
          foreach (AspectInstanceInfo aspectInstance in aspect.Instances )
          {
            CodeTreeNode instanceNode = this.lowerTreeView.GetNode(aspectInstance.TargetDeclaration);
            instanceNode.Effects.Add( aspectInstance );

            foreach (AspectTargetInfo aspectTarget in aspectInstance.Targets)
            {
              CodeTreeNode targetNode;
              if ( !aspectTarget.TargetDeclaration.Equals(aspectInstance.TargetDeclaration))
                targetNode = this.lowerTreeView.GetNode(aspectTarget.TargetDeclaration);
              else
                targetNode = instanceNode;

              targetNode.Effects.Add(aspectTarget);

              if ( this.showDetails )
              {
                foreach (JoinPointInfo joinPoint in aspectTarget.JoinPoints)
                {
                  CodeTreeNode joinPointNode;
                  if (!joinPoint.TargetDeclaration.Equals(aspectTarget.TargetDeclaration))
                    joinPointNode = this.lowerTreeView.GetNode(joinPoint.TargetDeclaration);
                  else
                    joinPointNode = targetNode;

                  joinPointNode.Effects.Add(joinPoint);
                }
              }
            }
          }
          
          // The effect was an aspect class, so the advice check below does not apply to it.
          continue;
        }
        
        AdviceInfo advice = effect as AdviceInfo;
        if ( advice != null )
        {
          foreach (JoinPointInfo joinPoint in advice.JoinPoints)
          {
            CodeTreeNode joinPointNode = this.lowerTreeView.GetNode(joinPoint.TargetDeclaration);
            joinPointNode.Effects.Add( joinPoint);
          }
        }
      }

      // Colouring runs after every effect has been added, because each node's mask depends on its
      // whole Effects list.
      this.lowerTreeView.VisitNodes(ColorizeLowerTreeNode);
      this.lowerTreeView.Sort();
    }

    [ExceptionHandler]
    private void treeBottom_AfterSelect(object sender, TreeViewEventArgs e)
    {
      if ( refreshInProgress )
        return;

      // Records the lower node so SelectedDeclaration now reports the lower selection.
      this.selectedNode = (CodeTreeNode)this.lowerTreeView.SelectedNode;

      // Both trees are batched because the highlighting touches both of them.
      this.upperTreeView.BeginUpdate();
      this.lowerTreeView.BeginUpdate();
      this.OnLowerTreeNodeSelected(this.selectedNode);
      this.upperTreeView.EndUpdate();
      this.lowerTreeView.EndUpdate();
    }

    /// <summary>
    /// Only acts in detail mode. It clears highlighting in both trees, then highlights along the
    /// effect chain: an instance highlights its targets, each target its join points, and each join
    /// point its advice in the upper tree.
    /// </summary>
    private void OnLowerTreeNodeSelected(CodeTreeNode node)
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
            AspectInstanceInfo aspectInstance = effect as AspectInstanceInfo;
            if ( aspectInstance != null )
            {
               ColorizeAspectInstance(aspectInstance);
               continue;
            }

            AspectTargetInfo aspectTarget = effect as AspectTargetInfo;
            if ( aspectTarget != null )
            {
              ColorizeAspectTarget(aspectTarget);
              continue;
            }

            JoinPointInfo joinPoint = effect as JoinPointInfo;
            if ( joinPoint!= null )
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
    /// Links the two panes: the join point's target is highlighted below and its advice declaration
    /// above.
    /// </summary>
    private void ColorizeJoinPoint(JoinPointInfo joinPoint)
    {
      this.lowerTreeView.HighlightNode(joinPoint.TargetDeclaration);
      this.upperTreeView.HighlightNode( joinPoint.Advice.AdviceDeclaration );
    }

    private void ColorizeAspectTarget(AspectTargetInfo target)
    {
      this.lowerTreeView.HighlightNode(target.TargetDeclaration);
      foreach (JoinPointInfo joinPoint in target.JoinPoints)
      {
        ColorizeJoinPoint(joinPoint);
      }
    }

    private void ColorizeAspectInstance(AspectInstanceInfo instance)
    {
      this.lowerTreeView.HighlightNode(instance.TargetDeclaration);
      foreach (AspectTargetInfo target in instance.Targets )
      {
        ColorizeAspectTarget(target);
      }
    }

    /// <summary>
    /// Disposes the components container created in InitializeComponent before the base disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
      {
        this.components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds a horizontal split with the upper tree in the top panel and a label plus the lower
    /// tree in the bottom panel, and wires each tree's click, double-click and AfterSelect
    /// handlers. The constructor calls it first because the trees must exist before image lists are
    /// assigned.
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
  }
}

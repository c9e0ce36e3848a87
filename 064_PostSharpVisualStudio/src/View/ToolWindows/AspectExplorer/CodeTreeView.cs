/*
 * A WinForms tree that maps declarations to nodes and builds the optional project, namespace and
 * type levels on demand. It can also bold and reveal nodes, save and restore which nodes are
 * expanded or selected, and pick an expansion depth that fits the control's height. Nodes are
 * looked up by key at every level, so asking for the same declaration twice reuses the nodes
 * already there. GetNode only works after the package initialization action has created the
 * language adapter. Node fonts exist only once the control has been created.
 */
namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Windows.Forms;
    using PostSharp.VisualStudio.Model;
    using PostSharp.VisualStudio.Model.Code;
    using PostSharp.VisualStudio.Services.Language;
    using PostSharp.VisualStudio.Services.Language.CSharp;
    using PostSharp.VisualStudio.Utils;

    class CodeTreeView : TreeView
    {
        #region Fields

        /// <summary>
        /// Stays null until OnPackageInitialized runs, and GetNode throws until then.
        /// </summary>
        BaseLanguageAdapter languageAdapter;

        private CodeGrouping grouping;
        /// <summary>
        /// These three flags are derived only in the Grouping setter and decide which levels
        /// GetNode inserts. They start false, and the setter returns early on an unchanged value,
        /// so assigning the initial grouping leaves every level off.
        /// </summary>
        private bool groupByNamespace;
        private bool groupByProject;
        private bool groupByType;

        /// <summary>
        /// Both fonts are created in OnCreateControl; nodes built before that receive a null font.
        /// </summary>
        private Font boldFont;
        private Font normalFont;

        /// <summary>
        /// Holds the nodes made bold, so ResetNodeHighlighting can restore them without walking the
        /// whole tree.
        /// </summary>
        private readonly List<CodeTreeNode> highlightedNodes = new List<CodeTreeNode>( 16 );
        private CodeSortOrder sortOrder;

        #endregion

        #region Constructors

        public CodeTreeView()
        {
            this.ShowNodeToolTips = true;
            this.PathSeparator = ".";

            // The adapter needs the package's service provider, so its creation is deferred to
            // this callback.
            GlobalServiceProvider.AddInitializeAction( new Action<IServiceProvider>( this.OnPackageInitialized ) );
        }

        #endregion

        #region Private Methods

        private void OnPackageInitialized(IServiceProvider site)
        {
            this.languageAdapter = new CSharpLanguageAdapter( site );
        }

        #endregion

        #region Protected Methods

        protected override void OnCreateControl()
        {
            base.OnCreateControl();

            this.normalFont = new Font( "MS Sans Serif", 8.25F );
            // The bold font is derived from the normal one, so highlighted and plain nodes differ
            // only in weight.
            this.boldFont = new Font( this.normalFont, FontStyle.Bold );
        }

        #endregion
        
        #region Public Properties

        public CodeSortOrder SortOrder
        {
            get
            {
                return this.sortOrder;
            }
            set
            {
                // The null check makes the first assignment install a sorter even when the value
                // equals the current field, which holds the enum's default. Assigning
                // TreeViewNodeSorter makes the tree sort itself again. A value outside the three
                // cases updates the field but keeps the previous sorter.
                if (this.sortOrder != value || this.TreeViewNodeSorter == null)
                {
                    this.sortOrder = value;
                    switch ( value )
                    {
                        case CodeSortOrder.Alphabetically:
                            this.TreeViewNodeSorter = CodeTreeNodeComparer.AlphabeticalComparer;
                            break;

                        case CodeSortOrder.ByObjectAccess:
                            this.TreeViewNodeSorter = CodeTreeNodeComparer.ByObjectAccessComparer;
                            break;

                        case CodeSortOrder.ByObjectType:
                            this.TreeViewNodeSorter = CodeTreeNodeComparer.ByObjectTypeComparer;
                            break;
                    }
                }
            }
        }

        public CodeGrouping Grouping
        {
            get
            {
                return this.grouping;
            }
            set
            {
                if ( this.grouping == value )
                {
                    return;
                }

                this.grouping = value;

                // Each grouping turns on a subset of the three levels. For example,
                // ProjectNamespaceType turns on all three, and None turns them all off.
                switch ( value )
                {
                    case CodeGrouping.Namespace:
                        this.groupByNamespace = true;
                        this.groupByProject = false;
                        this.groupByType = false;
                        break;

                    case CodeGrouping.NamespaceType:
                        this.groupByNamespace = true;
                        this.groupByProject = false;
                        this.groupByType = true;
                        break;

                    case CodeGrouping.ProjectNamespace:
                        this.groupByNamespace = true;
                        this.groupByProject = true;
                        this.groupByType = false;
                        break;

                    case CodeGrouping.Project:
                        this.groupByNamespace = false;
                        this.groupByProject = true;
                        this.groupByType = false;
                        break;


                    case CodeGrouping.ProjectNamespaceType:
                        this.groupByNamespace = true;
                        this.groupByProject = true;
                        this.groupByType = true;
                        break;

                    case CodeGrouping.ProjectType:
                        this.groupByNamespace = false;
                        this.groupByProject = true;
                        this.groupByType = true;
                        break;

                    case CodeGrouping.Type:
                        this.groupByNamespace = false;
                        this.groupByProject = false;
                        this.groupByType = true;
                        break;

                    case CodeGrouping.None:
                        this.groupByNamespace = false;
                        this.groupByProject = false;
                        this.groupByType = false;
                        break;

                    default:
                        throw new ApplicationException(
                            "Invalid grouping value." );
                }
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Finds or creates the node for a declaration by descending from the root collection. At
        /// each level the current node becomes the parent used for relative naming. Missing nodes
        /// are created along the way, so the call has the side effect of growing the tree.
        /// </summary>
        public CodeTreeNode GetNode(DeclarationInfo declaration)
        {
            if (this.languageAdapter == null)
            {
                throw new InvalidOperationException("languageAdapter not set.");
            }

            CodeTreeNode node = null;

            TreeNodeCollection nodes = this.Nodes;

            // An assembly declaration always gets a project-level node, even when project grouping
            // is off.
            if (this.groupByProject || declaration is AssemblyDeclarationInfo)
            {
                // The bracketed assembly name is the key used to find this node again.
                string nodeName = "<" + declaration.Assembly.FullName + ">";
                node = this.GetNode(nodes, nodeName, () => new CodeTreeNode(this.normalFont, GlobalIconIndex.CSharpProject, nodeName));
                nodes = node.Nodes;
            }

            // A type counts as its own declaring type. A member uses its declaring type, and a
            // parameter uses that of its parent method. Anything else gets null and skips the
            // namespace and type levels.
            TypeDeclarationInfo declaringType = declaration as TypeDeclarationInfo ?? (declaration as MemberDeclarationInfo)?.DeclaringType
                ?? (declaration as ParameterDeclarationInfo)?.ParentMethod.DeclaringType;

            // A null namespace is grouped under a fixed "No Namespace" node.
            if ( this.groupByNamespace &&  declaringType != null)
            {
                node = this.AddPseudoNode(nodes, 
                    GlobalIconIndex.Namespace, 
                    declaringType.Namespace ?? "No Namespace" ) ;
                nodes = node.Nodes;
            }

            // A type level is added when the declaration is itself a type, or when grouping by
            // type is on and a declaring type exists.
            if ( declaration is TypeDeclarationInfo || (declaringType != null && this.groupByType))
            {
                string typeName = GetRelativeName(
                    this.languageAdapter.GetClassViewName(
                        declaringType,
                        ClassViewNameOptions.None),
                    node);

                node = this.GetNode(nodes, typeName,
                    () => new CodeTreeNode(this.normalFont, GlobalIconIndex.Class, typeName, declaringType));

                // A type's own node is the result, so nothing below this level is searched.
                if (declaration is TypeDeclarationInfo)
                {
                    return node;
                }

                nodes = node.Nodes;
            }

            // A parameter first resolves its parent method's node, which then becomes the parent
            // level.
            if (declaration.Kind == DeclarationKind.Parameter)
            {
                node = this.GetMemberNode(node, nodes, ((ParameterDeclarationInfo) declaration).ParentMethod);
                nodes = node.Nodes;
            }

            if (declaration is MemberDeclarationInfo memberDeclaration)
            {
                node = this.GetMemberNode(node, nodes, memberDeclaration);
            }

            return node;
        }

        /// <summary>
        /// Accessors recurse to their parent member first, so a property's or event's accessors
        /// nest under that member's node. Names are made relative to whichever node ends up as the
        /// parent.
        /// </summary>
        private CodeTreeNode GetMemberNode( CodeTreeNode parentTreeNode, TreeNodeCollection nodes, MemberDeclarationInfo member )
        {
            if (member.Kind == DeclarationKind.Accessor)
            {
                parentTreeNode = this.GetMemberNode( parentTreeNode, nodes, ((AccessorDeclarationInfo)member).ParentMember );
                nodes = parentTreeNode.Nodes;
            }

            string memberName = GetRelativeName(
                this.languageAdapter.GetClassViewName(member,
                    ClassViewNameOptions.None),
                parentTreeNode);

            // The icon comes from the adapter's display kind for the member and is chosen only
            // when the node is actually created.
            return this.GetNode(nodes, memberName,
                () => new CodeTreeNode( this.normalFont, IconUtils.SelectIcon(this.languageAdapter.GetDisplayDeclarationKind(member)), memberName, member ));

            
        }

        /// <summary>
        /// Strips the full path of the nearest ancestor whose path is a prefix of the name, with
        /// the dot included. For example, without a project level, the namespace node "N" has
        /// FullPath "N", so "N.C" becomes "C". When there is no parent or no match, the name is
        /// returned unchanged.
        /// </summary>
        private static string GetRelativeName(string name, CodeTreeNode parent)
        {
            for (; parent != null; parent = parent.Parent as CodeTreeNode)
            {
               string prefix = parent.FullPath + ".";
                if (name.StartsWith(prefix))
                {
                    return name.Substring(prefix.Length);
                }
            }
            return name;
        }

        /// <summary>
        /// Returns an existing node with this key when present, or else appends a new plain node
        /// with the given icon.
        /// </summary>
        private CodeTreeNode AddPseudoNode(TreeNodeCollection nodeCollection, GlobalIconIndex icon, string name)
        {
            int result = nodeCollection.IndexOfKey(name);
            if (result >= 0)
            {
                return (CodeTreeNode)nodeCollection[result];
            }

            CodeTreeNode node = new CodeTreeNode(this.normalFont, icon, name);
            nodeCollection.Add(node);

            return node;
        }

        /// <summary>
        /// The callback runs only on a miss. Setting Name to the lookup key lets later IndexOfKey
        /// calls find this node.
        /// </summary>
        private CodeTreeNode GetNode(TreeNodeCollection nodeCollection, string name, CreateTreeNodeCallback createTreeNodeCallback)
        {
            int result = nodeCollection.IndexOfKey(name);
            if (result >= 0)
            {
                return (CodeTreeNode)nodeCollection[result];
            }

            CodeTreeNode node = createTreeNodeCallback();
            node.Name = name;
            nodeCollection.Add( node );

            return node;
        }

        /// <summary>
        /// A depth-first preorder walk: each node is passed to the callback before its children.
        /// </summary>
        private static void VisitNodes(TreeNodeCollection nodes, VisitCodeTreeNodeCallback callback)
        {
            foreach (CodeTreeNode node in nodes)
            {
                callback(node);
                VisitNodes(node.Nodes, callback);
            }
        }

        public void VisitNodes(VisitCodeTreeNodeCallback callback)
        {
            VisitNodes(this.Nodes, callback);
        }

        /// <summary>
        /// A node that is already bold is not added again, so the tracking list holds no
        /// duplicates. Expanding the node and every ancestor brings it into view.
        /// </summary>
        public void HighlightNode(CodeTreeNode node)
        {
            if (node.NodeFont == null || !node.NodeFont.Bold)
            {
                node.NodeFont = this.boldFont;
                this.highlightedNodes.Add(node);
            }

            for ( TreeNode parent = node ; parent != null ; parent = parent.Parent )
            {
                if (!parent.IsExpanded)
                {
                    parent.Expand();
                }
            }

        }

        /// <summary>
        /// Highlighting a declaration creates its node if no node exists for it yet.
        /// </summary>
        public void HighlightNode(DeclarationInfo declaration)
        {
            this.HighlightNode(this.GetNode(declaration));
        }

        /// <summary>
        /// Only nodes tracked by HighlightNode return to the normal font, and the list is emptied
        /// afterwards.
        /// </summary>
        public void ResetNodeHighlighting()
        {
            foreach (CodeTreeNode node in this.highlightedNodes)
            {
                node.NodeFont = this.normalFont;
            }
            this.highlightedNodes.Clear();
        }
        #endregion

        #region Save and Load State

        /// <summary>
        /// A snapshot keyed by node Name that records only nodes which were expanded or selected.
        /// </summary>
        class State
        {
            public string Name;
            public bool IsSelected;
            public bool IsExpanded;
            public List<State> Children;
        }

        /// <summary>
        /// Returns an opaque root whose Children describe the top-level nodes; only this object may
        /// be passed to LoadState.
        /// </summary>
        public object SaveState()
        {
            State state = new State();
            SaveState( state, this.Nodes );
            return state;
        }

        public void LoadState( object state )
        {
            LoadState( (State) state, this.Nodes );
        }

        /// <summary>
        /// Matches saved entries to current nodes by key. An entry whose node no longer exists is
        /// skipped together with its whole saved subtree.
        /// </summary>
        private static void LoadState( State parentState, TreeNodeCollection nodes )
        {
            foreach (State state in parentState.Children)
            {
                TreeNode node = nodes[state.Name];

                if ( node != null )
                {
                    if ( state.IsExpanded )
                    {
                        node.Expand();
                    }

                    if ( state.IsSelected )
                    {
                        // Selecting through the node's TreeView and calling EnsureVisible scrolls
                        // the restored selection into view.
                        node.TreeView.SelectedNode = node;
                        node.EnsureVisible();
                    }

                    if ( state.Children != null )
                    {
                        LoadState( state, node.Nodes );
                    }
                }
            }
            
        }

        /// <summary>
        /// Nodes that are collapsed and unselected are not recorded, and neither are their
        /// descendants.
        /// </summary>
        private static void SaveState( State parentState, TreeNodeCollection nodes )
        {
            parentState.Children = new List<State>();
            foreach ( TreeNode node in nodes )
            {
                if ( node.IsExpanded || node.IsSelected )
                {
                    State state = new State();
                    state.Name = node.Name;
                    state.IsExpanded = node.IsExpanded;
                    state.IsSelected = node.IsSelected;
                    parentState.Children.Add( state );

                    if ( node.Nodes.Count > 0 )
                    {
                        SaveState( state, node.Nodes );
                    }
                }
            }
        }

        #endregion

        #region AutoExpand

        /// <summary>
        /// Adds the number of nodes at each depth into nodeNumber[level], down to maxLevel.
        /// </summary>
        private static void CountNodes(TreeNodeCollection nodes, int[] nodeNumber, int level, int maxLevel)
        {
            nodeNumber[level] += nodes.Count;
            if (level < maxLevel)
            {
                foreach (TreeNode node in nodes)
                {
                    CountNodes(node.Nodes, nodeNumber, level + 1, maxLevel);
                }
            }
        }

        /// <summary>
        /// Expands every node that has children, down to maxLevel; children are expanded before
        /// their parent.
        /// </summary>
        private static void ExpandNodes(TreeNodeCollection nodes, int level, int maxLevel)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Nodes.Count > 0)
                {
                    if ( level < maxLevel )
                    {
                        ExpandNodes(node.Nodes, level+1, maxLevel);
                    }

                    node.Expand();
                }
            }
        }

        /// <summary>
        /// Turns per-depth counts into running totals and estimates visible rows as Height / 20. It
        /// then expands the deepest level whose total fits. With a height of 400 (20 rows) and
        /// counts 3, 10, 30, the totals are 3, 13, 43. At i=2, 43 is not below 20; at i=1, 13 is,
        /// so only the roots are expanded. If even level 1 does not fit, nothing is expanded.
        /// </summary>
        public void AutoExpand ()
        {
            int[] nodeNumber = new int[3];
            CountNodes( this.Nodes, nodeNumber, 0, 2 );

            int total = 0;
            for ( int i = 0 ; i <= 2 ; i++ )
            {
                total += nodeNumber[i];
                nodeNumber[i] = total;
            }

            int theoreticalMaxNodes = this.Height / 20;
            for ( int i = 2 ; i > 0 ; i-- )
            {
                if ( nodeNumber[i] < theoreticalMaxNodes )
                {
                    ExpandNodes( this.Nodes, 0, i - 1 );
                    return;
                }
            }
        }
        #endregion
    }
}

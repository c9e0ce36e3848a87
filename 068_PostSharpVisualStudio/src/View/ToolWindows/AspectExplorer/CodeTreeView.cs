/*
 * Shows code declarations as a Windows Forms tree whose levels (assembly, namespace, type, member,
 * accessor) are created on demand according to the current grouping mode. GetNode walks those
 * levels, looking each one up by key and creating it only if it is absent, so repeated calls for
 * related declarations share their ancestor nodes. Highlighting switches nodes to a bold font and
 * records them so ResetNodeHighlighting can restore them. SaveState and LoadState capture and
 * reapply expansion and selection by node name, and AutoExpand chooses an expansion depth from the
 * control's height. GetNode needs the language adapter, which is only assigned by the callback
 * registered in the constructor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Drawing;
using System.Windows.Forms;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.CSharp;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    internal class CodeTreeView : TreeView
    {
        /// <summary>
        /// Current grouping mode; the Grouping setter turns it into the three flags below, which
        /// GetNode reads to decide which levels to insert.
        /// </summary>
        private CodeGrouping grouping;
        private bool groupByNamespace;
        private bool groupByProject;
        private bool groupByType;
        /// <summary>
        /// Nodes currently drawn in bold, kept so that ResetNodeHighlighting can give them back the
        /// normal font.
        /// </summary>
        private readonly List<CodeTreeNode> highlightedNodes = new List<CodeTreeNode>(16);
        /// <summary>
        /// Both fonts stay null until OnCreateControl runs, and every node GetNode creates receives
        /// normalFont.
        /// </summary>
        private Font boldFont;
        private Font normalFont;

        private CodeSortOrder sortOrder;
        private BaseLanguageAdapter languageAdapter;

        public CodeTreeView()
        {
            this.ShowNodeToolTips = true;
            this.PathSeparator = ".";

            // languageAdapter stays null until this callback runs, and until then GetNode throws
            // InvalidOperationException.
            GlobalServiceProvider.AddInitializeAction(this.OnPackageInitialized);
        }

        private void OnPackageInitialized(ICompositionService compositionService)
        {
            // The C# adapter is used for every declaration, whatever language its project uses.
            this.languageAdapter = new CSharpLanguageAdapter();
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();

            this.normalFont = new Font("MS Sans Serif", 8.25F);
            this.boldFont = new Font(this.normalFont, FontStyle.Bold);
        }

        public CodeSortOrder SortOrder
        {
            get { return this.sortOrder; }
            set
            {
                // The null-sorter test makes the first assignment install a comparer even when the
                // value equals the field's default; values outside the three cases update
                // sortOrder but leave the sorter as it was.
                if (this.sortOrder != value || this.TreeViewNodeSorter == null)
                {
                    this.sortOrder = value;
                    switch (value)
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
            get { return this.grouping; }
            set
            {
                // Assigning the value already held does not recompute the flags; all three flags
                // start out false.
                if (this.grouping == value)
                    return;

                this.grouping = value;

                // Each mode maps to a fixed set of flags; for example ProjectNamespaceType enables
                // all three, giving assembly, then namespace, then type, then member.
                switch (value)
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

                    case CodeGrouping.Project:
                        this.groupByNamespace = false;
                        this.groupByProject = true;
                        this.groupByType = false;
                        break;

                    // Any other value throws, and the three flags keep their previous settings.
                    default:
                        throw new ApplicationException("Invalid grouping value.");
                }
            }
        }

        /// <summary>
        /// Returns the node for a declaration, creating any missing ancestors. Example: method M of
        /// type C in namespace N, with grouping NamespaceType, yields namespace node "N", type node
        /// C, then member node M, and a later call for another method of C reuses the first two.
        /// </summary>
        public CodeTreeNode GetNode(DeclarationInfo declaration)
        {
            if (this.languageAdapter == null)
                throw new InvalidOperationException("languageAdapter not set.");

            CodeTreeNode node = null;

            TreeNodeCollection tree = this.Nodes;

            // The assembly level is added when grouping by project, or always when the declaration
            // is itself an assembly; the angle-bracketed full name is the node's lookup key.
            if (this.groupByProject || declaration is AssemblyDeclarationInfo)
            {
                // Insert what we are widely calling a " pseudo-node ", that is a node that does not
                // represent any object in particular, but is used to introduce a hierarchical grouping.

                string nodeName = "<" + declaration.Assembly.FullName + ">";
                node = this.GetNode(
                    tree,
                    nodeName,
                    () =>
                    new CodeTreeNode(normalFont, GlobalIconIndex.CSharpProject, nodeName));
                tree = node.Nodes;
            }

            // Resolves the type that owns the declaration: the type itself, a member's declaring
            // type, or the declaring type of a parameter's method; it stays null for an assembly,
            // so the namespace and type levels are skipped.
            TypeDeclarationInfo declaringType = declaration as TypeDeclarationInfo;
            if (declaringType == null)
            {
                MemberDeclarationInfo memberDeclaration = declaration as MemberDeclarationInfo;
                if (memberDeclaration != null)
                    declaringType = memberDeclaration.DeclaringType;
                else if (declaration.Kind == DeclarationKind.Parameter)
                    declaringType = ((ParameterDeclarationInfo)declaration).ParentMethod.DeclaringType;
            }

            // A type in no namespace falls under a shared "No Namespace" node.
            if (this.groupByNamespace && declaringType != null)
            {
                node = this.AddPseudoNode(tree, GlobalIconIndex.Namespace,
                                          declaringType.Namespace ?? "No Namespace");
                tree = node.Nodes;
            }

            // Without type grouping, a member goes directly under its namespace node or the root,
            // and only a type declaration gets a type node.
            if (declaration is TypeDeclarationInfo || (declaringType != null && this.groupByType))
            {
                // Insert a node for the type itself.
                string typeName = GetRelativeName(this.languageAdapter.GetClassViewName(declaringType, ClassViewNameOptions.None),
                                                  node);
                // The name is trimmed against the enclosing nodes' paths so the type's node shows
                // no namespace prefix already given by an ancestor.
                node = this.GetNode(tree, typeName,
                                    () =>
                                    new CodeTreeNode(
                                        normalFont,
                                        GlobalIconIndex.Class,
                                        typeName,
                                        declaringType));

                // Types (including delegates) are represented directly through their own node, so
                // no "child node" to add.
                if (declaration is TypeDeclarationInfo)
                    return node;

                tree = node.Nodes;
            }

            // For a parameter, the node of its parent method is found or created, so the parameter
            // lands on or beneath its method.
            if (declaration.Kind == DeclarationKind.Parameter)
            {
                ParameterDeclarationInfo parameter = (ParameterDeclarationInfo)declaration;
                node = this.GetMemberNode(node, tree, parameter.ParentMethod);
                tree = node.Nodes;
            }

            MemberDeclarationInfo member = declaration as MemberDeclarationInfo;
            if (member != null)
                return this.GetMemberNode(node, tree, member);

            // An assembly declaration returns its pseudo-node; a declaration that matched no level
            // and got no assembly node returns null.
            return node;
        }

        /// <summary>
        /// An accessor is placed beneath the node of the member that owns it, which is resolved
        /// first by recursion.
        /// </summary>
        private CodeTreeNode GetMemberNode(CodeTreeNode parentTreeNode, TreeNodeCollection nodes, MemberDeclarationInfo member)
        {
            if (member.Kind == DeclarationKind.Accessor)
            {
                AccessorDeclarationInfo accessor = (AccessorDeclarationInfo)member;
                parentTreeNode = this.GetMemberNode(parentTreeNode,nodes, accessor.ParentMember);
                nodes = parentTreeNode.Nodes;
            }
            string memberName = GetRelativeName(this.languageAdapter.GetClassViewName(member, ClassViewNameOptions.None), parentTreeNode);
            return this.GetNode(nodes, memberName,
                         () =>
           new CodeTreeNode(normalFont, IconUtils.SelectIcon(this.languageAdapter.GetDisplayDeclarationKind(member)),
                            memberName, member));
        }

        /// <summary>
        /// Strips the first ancestor path (nearest ancestor first) that prefixes the name, using
        /// "." as set in PathSeparator. Example: name "N.C.M" under node path "N.C" gives "M"; when
        /// no path matches, the full name is returned.
        /// </summary>
        private static string GetRelativeName(string name, CodeTreeNode parent)
        {
            while (parent != null)
            {
                string parentQualifier = parent.FullPath + ".";

                if (name.StartsWith(parentQualifier))
                    return name.Substring(parentQualifier.Length);

                // The cast holds because every node this class creates is a CodeTreeNode.
                parent = (CodeTreeNode)parent.Parent;
            }

            return name;
        }

        /// <summary>
        /// Finds a grouping node by key or appends a new one; a second request for the same name
        /// returns the existing node.
        /// </summary>
        private CodeTreeNode AddPseudoNode(TreeNodeCollection nodeCollection, GlobalIconIndex icon, string name)
        {
            int nodeIndex = nodeCollection.IndexOfKey(name);
            if (nodeIndex >= 0)
            {
                return (CodeTreeNode)nodeCollection[nodeIndex];
            }
            else
            {
                var node = new CodeTreeNode(normalFont, icon, name);
                nodeCollection.Add(node);
                return node;
            }
        }

        /// <summary>
        /// The factory only runs on a miss; assigning Name to the key afterwards is what lets later
        /// IndexOfKey lookups find this node.
        /// </summary>
        private CodeTreeNode GetNode(TreeNodeCollection nodeCollection, string name,
                                     CreateTreeNodeCallback createTreeNodeCallback)
        {
            int nodeIndex = nodeCollection.IndexOfKey(name);
            if (nodeIndex >= 0)
            {
                return (CodeTreeNode)nodeCollection[nodeIndex];
            }
            else
            {
                var node = createTreeNodeCallback();
                node.Name = name;
                nodeCollection.Add(node);
                return node;
            }
        }

        /// <summary>
        /// Pre-order depth-first walk: the callback sees each node before its children.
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
        /// Only a node that is not yet bold is added to the list, so the list holds each node once
        /// even if it is highlighted repeatedly.
        /// </summary>
        public void HighlightNode(CodeTreeNode node)
        {
            if (node.NodeFont == null || !node.NodeFont.Bold)
            {
                node.NodeFont = this.boldFont;
                this.highlightedNodes.Add(node);
            }

            // Expands the node and each ancestor up to the root, so that the highlighted node is
            // visible.
            TreeNode ancestorNode = node;
            do
            {
                if (!ancestorNode.IsExpanded)
                    ancestorNode.Expand();

                ancestorNode = ancestorNode.Parent;
            }
            while (ancestorNode != null);
        }

        /// <summary>
        /// May create nodes for the declaration as a side effect, and throws while the language
        /// adapter is unset.
        /// </summary>
        public void HighlightNode(DeclarationInfo declaration)
        {
            this.HighlightNode(this.GetNode(declaration));
        }

        public void ResetNodeHighlighting()
        {
            foreach (var node in this.highlightedNodes)
                node.NodeFont = this.normalFont;

            this.highlightedNodes.Clear();
        }

        /// <summary>
        /// Snapshot of one node, matched again later by its Name key; Children is null for a saved
        /// node that had no child nodes.
        /// </summary>
        class State
        {
            public string Name;
            public bool IsSelected;
            public bool IsExpanded;
            public List<State> Children;
        }

        /// <summary>
        /// The root State carries no name; only its Children list is used.
        /// </summary>
        public object SaveState()
        {
            var state = new State();
            SaveState(state, this.Nodes);
            return state;
        }

        public void LoadState(object state)
        {
            LoadState((State)state, this.Nodes);
        }

        /// <summary>
        /// The string indexer returns null when no node has that key, so a node that no longer
        /// exists is skipped together with its saved subtree.
        /// </summary>
        private static void LoadState(State parentState, TreeNodeCollection nodes)
        {
            foreach (State childState in parentState.Children)
            {
                var node = nodes[childState.Name];
                if (node != null)
                {
                    if (childState.IsExpanded)
                        node.Expand();

                    if (childState.IsSelected)
                    {
                        node.TreeView.SelectedNode = node;
                        node.EnsureVisible();
                    }

                    if (childState.Children != null)
                        LoadState(childState, node.Nodes);
                }
            }
        }

        /// <summary>
        /// Only nodes that are expanded or selected are saved, and their children are only visited
        /// then, so a selected node inside a collapsed branch is not recorded.
        /// </summary>
        private static void SaveState(State parentState, TreeNodeCollection nodes)
        {
            parentState.Children = new List<State>();

            foreach (TreeNode node in nodes)
            {
                if (node.IsExpanded || node.IsSelected)
                {
                    var state = new State
                        {
                            Name = node.Name,
                            IsExpanded = node.IsExpanded,
                            IsSelected = node.IsSelected
                        };

                    parentState.Children.Add(state);

                    if (node.Nodes.Count > 0)
                    {
                        SaveState(state, node.Nodes);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the number of nodes at each depth to nodeNumber[depth], stopping at maxLevel; the
        /// array needs maxLevel + 1 slots.
        /// </summary>
        private static void CountNodes(TreeNodeCollection nodes, int[] nodeNumber, int level, int maxLevel)
        {
            nodeNumber[level] += nodes.Count;

            if (level < maxLevel)
            {
                foreach (TreeNode node in nodes)
                    CountNodes(node.Nodes, nodeNumber, level + 1, maxLevel);
            }
        }

        /// <summary>
        /// Expands every node that has children at depths 0 through maxLevel, expanding children
        /// before their parent.
        /// </summary>
        private static void ExpandNodes(TreeNodeCollection nodes, int level, int maxLevel)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Nodes.Count > 0)
                {
                    if (level < maxLevel)
                    {
                        // Expand nodes
                        ExpandNodes(node.Nodes, level + 1, maxLevel);
                    }

                    node.Expand();
                }
            }
        }

        /// <summary>
        /// Picks the deepest expansion whose visible node count fits the control, assuming rows of
        /// about 20 pixels. Example: depth counts 3, 10, 40 become running totals 3, 13, 53; at
        /// Height 400, maxNodes is 20, 53 does not fit but 13 does, so only the root nodes are
        /// expanded.
        /// </summary>
        public void AutoExpand()
        {
            int[] nodeNumbers = new int[3];
            CountNodes(this.Nodes, nodeNumbers, 0, 2);

            // Perform summation
            int sum = 0;
            // After this loop nodeNumbers[i] holds the number of nodes at depths 0 through i,
            // which is how many rows show when every node down to depth i - 1 is expanded.
            for (int i = 0; i <= 2; ++i)
            {
                sum += nodeNumbers[i];
                nodeNumbers[i] = sum;
            }

            int maxNodes = Height / 20;

            for (int i = 2; i > 0; --i)
            {
                // Showing depth i needs depths 0 through i - 1 expanded; if neither depth fits,
                // nothing is expanded.
                if (nodeNumbers[i] < maxNodes)
                {
                    ExpandNodes(this.Nodes, 0, i - 1);
                    break;
                }
            }
        }
    }
}

/*
 * Keeps a WinForms tree of code declarations (assemblies, namespaces, types, members, accessors,
 * parameters) and of file locations, and creates each node the first time it is looked up.
 * GetNode(DeclarationInfo) walks down from the root through an optional assembly node, an optional
 * namespace node, a type node, a member node and a parameter node. At each level it reuses the
 * child with the matching key or creates one, and the grouping flags decide which levels appear.
 * Highlighting bolds nodes, records them for a later reset and expands their ancestors. SaveState
 * and LoadState capture and reapply expansion and selection by node name. The theme and language
 * services are null until the initialization action registered in the constructor has run, so node
 * lookups depend on that having happened first.
 */
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Design;
using System.Drawing;
using System.Windows.Forms;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;
using Color = System.Drawing.Color;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    [ThreadAffine]
    internal class CodeTreeView : TreeView
    {
        /// <summary>
        /// The three flags are set only by the Grouping setter and read by GetNode to choose which
        /// intermediate levels to build. Changing them does not regroup nodes that already exist.
        /// </summary>
        private CodeGrouping grouping;
        private bool groupByNamespace;
        private bool groupByProject;
        private bool groupByType;

        /// <summary>
        /// Holds the nodes that HighlightNode made bold, so ResetNodeHighlighting can restore their
        /// font. The items are marked as references, so the collection does not own the nodes.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        private AdvisableCollection<CodeTreeNode> highlightedNodes;

        /// <summary>
        /// Filled by SatisfyImportsOnce in OnPackageInitialized. Every node-creating callback reads
        /// fonts from it.
        /// </summary>
        [Import, Reference]
        private ThemeService themeService;

        private CodeSortOrder sortOrder;

        [Import, Reference]
        private ILanguageAdapterFactory languageAdapterFactory;

        /// <summary>
        /// Runs through the action registered in the constructor. It fills the fields marked Import
        /// from the MEF composition service once.
        /// </summary>
        private void OnPackageInitialized(ICompositionService compositionService)
        {
            AttributedModelServices.SatisfyImportsOnce(compositionService, this);
        }

        public CodeSortOrder SortOrder
        {
            get { return this.sortOrder; }
            set
            {
                // The null-sorter test lets the first assignment install a comparer even when the
                // value equals the field's initial value. Assigning TreeViewNodeSorter makes the
                // tree re-sort. A value not listed in the switch is stored but keeps the current
                // sorter.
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
                if (this.grouping == value)
                {
                    return;
                }

                this.grouping = value;
                // Each grouping maps to a combination of the three flags. For example,
                // ProjectNamespaceType sets all three and None clears all three.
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

                    default:
                        throw new ApplicationException("Invalid grouping value.");
                }
            }
        }

        /// <summary>
        /// Only declarations resolve here. Any other location kind yields null, which
        /// HighlightNode(ICodeLocation) then ignores.
        /// </summary>
        public CodeTreeNode GetNode(ICodeLocation location)
        {
            var declaration = location as DeclarationInfo;
            if (declaration != null)
            {
                return this.GetNode(declaration);
            }
            else
            {
                return null;
            }
        }

        public CodeTreeNode GetNode(FileLocation location)
        {
            // The key has the form "file(line,column)", for example "Foo.cs(12,5)". Such nodes
            // always sit at the root, whatever the grouping.
            var nodeName = $"{location.File}({location.Line},{location.Column})";

            return this.GetNode(this.Nodes, nodeName,
                delegate
                {
                    return new CodeTreeNode(this.themeService.NormalFont, GlobalIconIndex.CSharpProject,
                        nodeName);
                });
        }

        public CodeTreeNode GetNode(DeclarationInfo declaration)
        {
            var languageAdapter = this.GetLanguageAdapterFor(declaration);

            if (languageAdapter == null)
            {
                // GetLanguageAdapterFor already falls back to the default adapter, so this throws
                // only when both lookups give null.
                throw new InvalidOperationException("languageAdapter not set.");
            }

            CodeTreeNode parentTreeNode = null;
            var currentNodes = this.Nodes;

            // Depending on current grouping options, we need to group nodes by a node
            // representing assembly.
            var assemblyDeclaration = declaration as AssemblyDeclarationInfo;

            // An assembly declaration always gets its angle-bracketed full-name node, even with
            // project grouping off, and is returned as soon as that node exists.
            if (this.groupByProject || assemblyDeclaration != null)
            {
                var nodeName = "<" + declaration.Assembly.FullName + ">";
                parentTreeNode = this.GetNode(currentNodes, nodeName,
                    delegate
                    {
                        return new CodeTreeNode(this.themeService.NormalFont, GlobalIconIndex.CSharpProject,
                            nodeName);
                    });
                currentNodes = parentTreeNode.Nodes;

                // Return if the node is for the assembly itself.
                if (assemblyDeclaration != null)
                {
                    // Ignore grouping options in this case.
                    return parentTreeNode;
                }
            }

            // The declaring type can be here the type we are looking for, or the type 
            // declaring the member that this method is looking for.
            var typeDeclaration = declaration as TypeDeclarationInfo;
            // For a type, the declaring type is the type itself. For a member it is the member's
            // declaring type. For a parameter it is the declaring type of the parameter's owning
            // member.
            var declaringType = typeDeclaration;

            var memberDeclaration = declaration as MemberDeclarationInfo;
            var grandMemberDeclaration = memberDeclaration;

            var parameter = declaration as ParameterDeclarationInfo;

            if (declaringType == null)
            {
                if (grandMemberDeclaration == null && parameter != null)
                {
                    grandMemberDeclaration = parameter.Parent;
                }

                if (grandMemberDeclaration != null)
                {
                    declaringType = grandMemberDeclaration.DeclaringType;
                }
            }

            // A null namespace is grouped under a "No Namespace" node. Namespace nodes go through
            // AddPseudoNode, which adds the node without the key assignment that GetNode makes.
            if (this.groupByNamespace && declaringType != null)
            {
                parentTreeNode = this.AddPseudoNode(currentNodes, GlobalIconIndex.Namespace,
                    declaringType.Namespace ?? "No Namespace");
                currentNodes = parentTreeNode.Nodes;
            }

            // A type node is built when the declaration is itself a type, or when type grouping is
            // on for a member or parameter. Its text is made relative to the namespace node above
            // it.
            if (typeDeclaration != null || (declaringType != null && this.groupByType))
            {
                var typeName = GetRelativeName(
                    languageAdapter.GetClassViewName(declaringType, ClassViewNameOptions.None),
                    parentTreeNode);

                parentTreeNode = this.GetNode(currentNodes, typeName,
                    delegate { return new CodeTreeNode(this.themeService.NormalFont, GlobalIconIndex.Class, typeName, declaringType); });

                if (typeDeclaration != null)
                {
                    return parentTreeNode;
                }

                currentNodes = parentTreeNode.Nodes;
            }

            // parentTreeNode may be the type, namespace or assembly node, or null when no grouping
            // level was built. In the null case the member node goes to the root with its full
            // class-view name.
            if (grandMemberDeclaration != null)
            {
                parentTreeNode = this.GetMemberNode(parentTreeNode, currentNodes, grandMemberDeclaration);

                if (memberDeclaration != null)
                {
                    return parentTreeNode;
                }

                currentNodes = parentTreeNode.Nodes;
            }

            // A parameter node is keyed by its bare parameter name under its owning member's node,
            // so overloads never share parameter nodes.
            if (parameter != null)
            {
                return this.GetNode(currentNodes, parameter.ParameterName,
                    delegate
                    {
                        return new CodeTreeNode(this.themeService.NormalFont, GlobalIconIndex.Parameter,
                            parameter.ParameterName, parameter);
                    });
            }

            // Reached only for a declaration that is not an assembly, type, member or parameter.
            throw new InvalidOperationException();
        }

        /// <summary>
        /// Finds or creates the node for a member under the given parent and collection. An
        /// accessor is nested under the node of its parent member, and that node is obtained by
        /// recursion first.
        /// </summary>
        private CodeTreeNode GetMemberNode(CodeTreeNode parentTreeNode, TreeNodeCollection nodes,
            MemberDeclarationInfo member)
        {
            var languageAdapter = this.GetLanguageAdapterFor(member);

            // For accessors, go up the hierarchy to the property containing this accessor.
            if (member.Kind == DeclarationKind.Accessor)
            {
                parentTreeNode = this.GetMemberNode(parentTreeNode, nodes,
                    ((AccessorDeclarationInfo) member).ParentMember);

                
                // The accessor is added among the parent member's children, and its name is made
                // relative to that member's node below.
                nodes = parentTreeNode.Nodes;
            }

            var memberName = GetRelativeName(languageAdapter.GetClassViewName(member, ClassViewNameOptions.None),
                parentTreeNode);

            return this.GetNode(nodes, memberName,
                delegate
                {
                    return new CodeTreeNode(this.themeService.NormalFont,
                        ThemeService.SelectIcon(languageAdapter.GetDisplayDeclarationKind(member)), memberName,
                        member);
                });
        }

        /// <summary>
        /// Prefers the adapter for the declaration's language and otherwise uses the factory
        /// default.
        /// </summary>
        private ILanguageAdapter GetLanguageAdapterFor(DeclarationInfo declaration)
        {
            return this.languageAdapterFactory.GetLanguageAdapter(declaration) ??
                   this.languageAdapterFactory.DefaultLanguageAdapter;
        }

        /// <summary>
        /// Because each node's text is stored relative to its parent and PathSeparator is ".",
        /// FullPath rebuilds the dotted full name. The loop tries each ancestor's path plus "." as
        /// a prefix, nearest ancestor first, and strips the first one that matches; with no match
        /// the name is returned unchanged.
        /// </summary>
        private static string GetRelativeName(string name, CodeTreeNode parent)
        {
            while (parent != null)
            {
                var parentFullName = parent.FullPath + ".";

                // If our parent was contructed relative to its parent, we need to filter out the parent path.
                // The assembly node, enclosed in angle brackets, is not part of the parent name.
                var parentNameStart = parent.FullPath.IndexOf('>');
                // Under an assembly node the path starts "<assembly>.", which is not part of a
                // code name. Example: the path "<Lib>.Acme.Util" becomes the prefix "Acme.Util.",
                // so "Acme.Util.Helper" becomes "Helper".
                if (parentNameStart >= 0)
                {
                    // Adding 2 skips the '>' and the separator that follows it.
                    parentFullName = parentFullName.Substring(parentNameStart + 2);
                }

                if (name.StartsWith(parentFullName))
                {
                    return name.Substring(parentFullName.Length);
                }

                parent = (CodeTreeNode) parent.Parent;
            }

            return name;
        }

        /// <summary>
        /// Returns the existing child with that key, or adds a plain node with the given icon and
        /// text.
        /// </summary>
        private CodeTreeNode AddPseudoNode(TreeNodeCollection nodeCollection, GlobalIconIndex icon, string name)
        {
            var i = nodeCollection.IndexOfKey(name);
            if (i >= 0)
            {
                return (CodeTreeNode) nodeCollection[i];
            }

            var newNode = new CodeTreeNode(this.themeService.NormalFont, icon, name);
            nodeCollection.Add(newNode);
            return newNode;
        }

        /// <summary>
        /// The callback runs only when no child has the key, so a node is built once. Setting Name
        /// afterwards makes later lookups find it. WinForms matches keys without regard to case, so
        /// names that differ only in case share a node.
        /// </summary>
        private CodeTreeNode GetNode(TreeNodeCollection nodeCollection, string name,
            CreateTreeNodeCallback createTreeNodeCallback)
        {
            var i = nodeCollection.IndexOfKey(name);
            if (i >= 0)
            {
                return (CodeTreeNode) nodeCollection[i];
            }

            var newNode = createTreeNodeCallback();
            newNode.Name = name;
            nodeCollection.Add(newNode);
            return newNode;
        }

        /// <summary>
        /// Depth-first, pre-order: the callback sees a parent before its descendants. Each node is
        /// cast to CodeTreeNode.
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
        /// Nodes already in italics keep their font and are not recorded, but their ancestors are
        /// still expanded. Highlighting a node twice records it twice, and the reset then just
        /// restores its font twice.
        /// </summary>
        public void HighlightNode(CodeTreeNode node)
        {
            if (node == null)
            {
                return;
            }

            if (node.NodeFont == null || !node.NodeFont.Italic)
            {
                node.NodeFont = this.themeService.BoldFont;
                this.highlightedNodes.Add(node);
            }

            var parent = (TreeNode) node;

            // The walk starts at the node itself, so the highlighted node is also expanded, along
            // with every ancestor up to the root.
            while (parent != null)
            {
                if (!parent.IsExpanded)
                {
                    parent.Expand();
                }

                parent = parent.Parent;
            }
        }

        public void HighlightNode(ICodeLocation declaration)
        {
            this.HighlightNode(this.GetNode(declaration));
        }

        /// <summary>
        /// Restores the normal font for every recorded node, including nodes removed from the tree
        /// in the meantime, and then forgets them all.
        /// </summary>
        public void ResetNodeHighlighting()
        {
            foreach (CodeTreeNode node in this.highlightedNodes)
            {
                node.NodeFont = this.themeService.NormalFont;
            }

            this.highlightedNodes.Clear();
        }

        /// <summary>
        /// Returns an opaque snapshot that is meant to be passed back to LoadState, typically after
        /// the tree has been rebuilt with the same node names.
        /// </summary>
        public object SaveState()
        {
            var state = new State();
            SaveState(state, this.Nodes);
            return state;
        }

        public void LoadState(object state)
        {
            LoadState((State) state, this.Nodes);
        }

        /// <summary>
        /// Nodes are matched by name, and the indexer returns null for a missing key. In that case
        /// the saved entry and its whole saved subtree are skipped. Selecting a node also scrolls
        /// it into view.
        /// </summary>
        private static void LoadState(State parentState, TreeNodeCollection nodes)
        {
            foreach (var child in parentState.Children)
            {
                var node = nodes[child.Name];

                if (node != null)
                {
                    if (child.IsExpanded)
                    {
                        node.Expand();
                    }

                    if (child.IsSelected)
                    {
                        node.TreeView.SelectedNode = node;
                        node.EnsureVisible();
                    }

                    if (child.Children != null)
                    {
                        LoadState(child, node.Nodes);
                    }
                }
            }
        }

        /// <summary>
        /// Records only the nodes that are expanded or selected, and descends only into their
        /// children. A collapsed, unselected subtree is not saved at all.
        /// </summary>
        private static void SaveState(State parentState, TreeNodeCollection nodes)
        {
            parentState.Children = new AdvisableCollection<State>();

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
        /// Adds the number of nodes at each depth into nodeNumber, starting at level and going no
        /// deeper than maxLevel.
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
        /// Expands every node that has children at depths level through maxLevel. Children are
        /// handled before their parent.
        /// </summary>
        private static void ExpandNodes(TreeNodeCollection nodes, int level, int maxLevel)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Nodes.Count > 0)
                {
                    if (level < maxLevel)
                    {
                        ExpandNodes(node.Nodes, level + 1, maxLevel);
                    }

                    node.Expand();
                }
            }
        }

        /// <summary>
        /// Counts nodes at depths 0 to 2, makes the counts cumulative and compares them with Height
        /// / 20. Example: counts [3,10,40] become [3,13,53]. With a Height of 400 the limit is 20.
        /// At depth 2, 53 is not below 20; at depth 1, 13 is, so only root nodes are expanded. If
        /// no depth fits, nothing is expanded.
        /// </summary>
        public void AutoExpand()
        {
            var nodeNumber = new int[3];

            CountNodes(this.Nodes, nodeNumber, 0, 2);

            var sum = 0;
            for (var i = 0; i <= 2; i++)
            {
                sum += nodeNumber[i];
                nodeNumber[i] = sum;
            }

            var maxDepth = this.Height / 20;

            // Depth 2 is tested first, so the deepest expansion whose visible total fits under the
            // limit wins.
            for (var i = 2; i > 0; i--)
            {
                if (nodeNumber[i] < maxDepth)
                {
                    ExpandNodes(this.Nodes, 0, i - 1);
                    return;
                }
            }
        }

        /// <summary>
        /// One saved node: its key, whether it was selected or expanded, and the saved state of its
        /// children.
        /// </summary>
        [ThreadAffine]
        private class State
        {
            public string Name;

            [Child]
            public AdvisableCollection<State> Children;

            public bool IsSelected;
            public bool IsExpanded;
        }

        /// <summary>
        /// The constructor is protected, so instances come from derived classes. The "." path
        /// separator makes FullPath a dotted name, which GetRelativeName relies on.
        /// </summary>
        protected CodeTreeView()
        {
            this.highlightedNodes = new AdvisableCollection<CodeTreeNode>(16);

            this.ShowNodeToolTips = true;

            this.PathSeparator = ".";

            GlobalServiceProvider.AddInitializeAction(this.OnPackageInitialized);
        }
    }
}

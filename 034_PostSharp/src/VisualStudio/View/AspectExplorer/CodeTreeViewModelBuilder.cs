/*
 * Builds the tree of view-model nodes for the aspect explorer, in one of two shapes: one node per
 * aspect declaration, or one node per declaration that an aspect instance, target or join point
 * touches. The constructor turns the grouping and sort settings into three flags and a comparer,
 * and every node created here shares that comparer. Both populate methods add nodes through
 * GetOrCreateNodeAsync, which walks down from the root through optional project, namespace and
 * type levels to the member or parameter, reusing any child that already has the same name. Once
 * the tree is filled, expansion and selection are copied from the previous tree, the tree is
 * expanded to fit a node budget, and the root is frozen before it is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Imaging.Interop;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Configuration;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    [Immutable]
    internal class CodeTreeViewModelBuilder
    {
        /// <summary>
        /// Set once in the constructor from the CodeGrouping value. Together with groupByProject
        /// and groupByType they decide which intermediate levels GetOrCreateNodeAsync inserts above
        /// a declaration.
        /// </summary>
        private readonly bool groupByNamespace;
        private readonly bool groupByProject;
        private readonly bool groupByType;

        /// <summary>
        /// Shared by every node this builder creates, so all levels of one tree sort their children
        /// the same way.
        /// </summary>
        [Reference]
        private readonly IComparer<CodeTreeNodeViewModel> childrenSorter;

        [Reference]
        private readonly PsSolutionInfo solution;

        [Reference]
        private readonly ILanguageService languageService;

        public CodeTreeViewModelBuilder(
            PsSolutionInfo solution,
            ILanguageService languageService,
            CodeGrouping grouping,
            CodeSortOrder sortOrder )
        {
            this.languageService = languageService;

            // Analyze the grouping settings
            this.solution = solution;
            // Each grouping maps to one combination of the three flags; for example ProjectType
            // sets project and type grouping on and namespace grouping off. Any value not listed
            // throws, so a new CodeGrouping member must be added here.
            switch ( grouping )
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
                    throw new ApplicationException( "Invalid grouping value." );
            }

            // Any sort order other than the two listed, including an unrecognised one, falls back
            // to alphabetical sorting instead of throwing.
            switch ( sortOrder )
            {
                case CodeSortOrder.ByObjectType:
                    this.childrenSorter = CodeTreeNodeComparer.ByObjectTypeComparer;
                    break;
                case CodeSortOrder.ByObjectAccess:
                    this.childrenSorter = CodeTreeNodeComparer.ByObjectAccessComparer;
                    break;
                default:
                    this.childrenSorter = CodeTreeNodeComparer.AlphabeticalComparer;
                    break;
            }
        }

        public async ValueTask<( CodeTreeNodeViewModel root, CodeTreeNodeViewModel? selectedNode )>
            PopulateAspectsInSolutionAsync(
            AspectInfoCollection aspects,
            CodeTreeNodeViewModel? restoreState,
            int maxNodes,
            CancellationToken cancellationToken )
        {
            // The root has no icon, name or declaration and matches any declaration kind; it only
            // serves as the parent of the top-level groups.
            CodeTreeNodeViewModel rootNode = new( default, null, this.childrenSorter, DeclarationKind.Any, null );

            foreach ( AspectInfo aspect in aspects )
            {
                // The node returned is not needed; creating it inserts the path to the aspect's
                // declaration into the tree. Locations that are not declarations add nothing.
                _ = await this.GetOrCreateNodeAsync( rootNode, aspect.AspectDeclaration, cancellationToken );
            }

            // LoadState runs before AutoExpand, so expansion restored from the previous tree is
            // kept, and AutoExpand can only add further expanded nodes. Freezing comes last, after
            // all changes to the tree.
            CodeTreeNodeViewModel? newSelected = null;
            this.LoadState( restoreState, rootNode, ref newSelected );

            this.AutoExpand( rootNode, maxNodes );
            ( (IFreezable) rootNode ).Freeze();

            return ( rootNode, newSelected );
        }

        public async ValueTask<( CodeTreeNodeViewModel root, CodeTreeNodeViewModel? selectedNode )>
            PopulateAffectedDeclarationsAsync(
            List<AspectInfo> aspects,
            CodeTreeNodeViewModel? restoreState,
            int maxNodes,
            CancellationToken cancellationToken )
        {
            // Builds the same kind of tree as PopulateAspectsInSolutionAsync, but with nodes for
            // the declarations affected by each aspect instance, and each node collects the
            // instances, targets and join points that apply to it as effects.
            CodeTreeNodeViewModel rootNode = new( default, null, this.childrenSorter, DeclarationKind.Any, null );

            foreach ( AspectInfo aspect in aspects )
            {
                foreach ( AspectInstanceInfo instance in aspect.Instances )
                {
                    var instanceNode = await this.GetOrCreateNodeAsync( rootNode, instance.DefinedOn, cancellationToken );
                    // The location an instance is defined on may not be a declaration; in that
                    // case the overload that takes a location returns null and no effect is
                    // recorded for it.
                    instanceNode?.AddEffect( instance );

                    foreach ( AspectTargetInfo targetAdapter in instance.Targets )
                    {
                        // Target node.
                        CodeTreeNodeViewModel targetNode;
                        // A target on the same declaration as its instance reuses the instance
                        // node, so no second lookup through the tree is needed.
                        if ( !targetAdapter.TargetDeclaration.Equals( instance.DefinedOn ) )
                        {
                            targetNode = await this.GetOrCreateNodeAsync( rootNode, targetAdapter.TargetDeclaration, cancellationToken );
                        }
                        else
                        {
                            targetNode = instanceNode;
                        }

                        targetNode.AddEffect( targetAdapter );

                        foreach ( JoinPointInfo joinPoint in targetAdapter.JoinPoints )
                        {
                            CodeTreeNodeViewModel joinPointNode;
                            // The same shortcut applies one level down: a join point on its
                            // target's own declaration is recorded on the target node.
                            if ( !joinPoint.TargetDeclaration.Equals( targetAdapter.TargetDeclaration ) )
                            {
                                joinPointNode = await this.GetOrCreateNodeAsync( rootNode, joinPoint.TargetDeclaration, cancellationToken );
                            }
                            else
                            {
                                joinPointNode = targetNode;
                            }

                            joinPointNode.AddEffect( joinPoint );
                        }
                    }
                }
            }


            CodeTreeNodeViewModel? newSelected = null;
            this.LoadState( restoreState, rootNode, ref newSelected );

            this.AutoExpand( rootNode, maxNodes );
            ( (IFreezable) rootNode ).Freeze();

            return ( rootNode, newSelected );
        }

        /// <summary>
        /// Expands the tree as deeply as possible while the total number of nodes in the expanded
        /// levels stays within maxNodes. Only the first six levels below the root are counted.
        /// </summary>
        private void AutoExpand( CodeTreeNodeViewModel rootNode, int maxNodes )
        {
            // nodeNumber[i] holds how many nodes sit at depth i, where depth 0 is the root's
            // direct children.
            int[] nodeNumber = new int[6];
            CountNodes( rootNode.Children, 0 );
            int n = 0;
            int expandLevel = -1;
            // Adds up the counts level by level and keeps the last level at which the running
            // total is still within the budget. For example, with counts 3, 10 and 40 and maxNodes
            // 20, the total is 3 at level 0 and 13 at level 1, then reaches 53 at level 2 and
            // stops, so expandLevel is 1. If level 0 alone is over the budget, expandLevel stays
            // -1.
            for ( int i = 0; i <= 5; i++ )
            {
                n += nodeNumber[i];
                if ( n > maxNodes )
                {
                    break;
                }

                expandLevel = i;
            }

            // The root counts as level -1, so it is always expanded. With expandLevel 1 the
            // recursion expands the root, the level-0 nodes and the level-1 nodes, and stops
            // there.
            ExpandNodes( rootNode, -1 );

            void CountNodes( ICollection<CodeTreeNodeViewModel>? nodes, int level )
            {
                nodeNumber[level] += nodes.Count;

                // The recursion stops at level 5 so that it never indexes past the six-element
                // array.
                if ( level < 5 )
                {
                    foreach ( CodeTreeNodeViewModel node in nodes )
                    {
                        CountNodes( node.Children, level + 1 );
                    }
                }
            }

            void ExpandNodes( CodeTreeNodeViewModel parentNode, int level )
            {
                parentNode.IsExpanded = true;

                if ( level < expandLevel )
                {
                    foreach ( CodeTreeNodeViewModel childNode in parentNode.Children )
                    {
                        ExpandNodes( childNode, level + 1 );
                    }
                }
            }
        }

        /// <summary>
        /// Only declaration locations get nodes; any other kind of code location yields a completed
        /// task with a null result.
        /// </summary>
        private ValueTask<CodeTreeNodeViewModel?> GetOrCreateNodeAsync(
            CodeTreeNodeViewModel rootNode,
            ICodeLocation location,
            CancellationToken cancellationToken )
        {
            if ( location is DeclarationInfo declaration )
            {
                return this.GetOrCreateNodeAsync( rootNode, declaration, cancellationToken );
            }
            else
            {
                return new ValueTask<CodeTreeNodeViewModel?>();
            }
        }

        private CodeTreeNodeViewModel GetOrCreateNode( CodeTreeNodeViewModel rootNode, FileLocation location )
        {
            string nodeName = $"{location.File}({location.Line},{location.Column})";
            return this.GetOrCreateNode( rootNode, nodeName, () => new CodeTreeNodeViewModel( ImageMonikers.Class, nodeName, this.childrenSorter, DeclarationKind.Xml ), null );
        }

        /// <summary>
        /// Returns the deepest node for the declaration, creating any missing ancestors on the way:
        /// optional project, optional namespace, type, member and then parameter. A declaration
        /// that is not an assembly, type, member or parameter reaches the final throw.
        /// </summary>
        private async ValueTask<CodeTreeNodeViewModel?> GetOrCreateNodeAsync(
            CodeTreeNodeViewModel rootNode,
            DeclarationInfo? declaration,
            CancellationToken cancellationToken )
        {
            ILanguageAdapter languageAdapter = this.GetLanguageAdapter( declaration );

            if ( languageAdapter == null )
            {
                throw new InvalidOperationException( "languageAdapter not set." );
            }

            CodeTreeNodeViewModel node = rootNode;

            // Project or assembly

            if ( this.groupByProject || declaration is AssemblyDeclarationInfo )
            {
                // Search the project.

                ImageMoniker iconMoniker;
                string projectDisplayName;
                PsProjectTargetInfo? projectTarget = null;
                // A declaration whose assembly has no project id is shown under the assembly's
                // full name with the default adapter and the generic project icon.
                if ( !declaration.Assembly.ProjectId.IsNull )
                {
                    projectTarget = this.solution.ProjectTargets[declaration.Assembly.ProjectId];
                }

                if ( projectTarget != null )
                {
                    projectDisplayName = projectTarget.Name;
                    // From this point the project's language adapter is used for the names of the
                    // types and members below, instead of the adapter chosen from the declaration.
                    languageAdapter = this.languageService.GetLanguageAdapter( projectTarget.Project )?? this.languageService.DefaultLanguageAdapter;

                    switch ( languageAdapter.LanguageName )
                    {
                        case "Visual Basic":
                            iconMoniker = ImageMonikers.VBProject;
                            break;
                        case "C#":
                            iconMoniker = ImageMonikers.CSProject;
                            break;
                        default:
                            iconMoniker = ImageMonikers.OtherProject;
                            break;
                    }
                }
                else
                {
                    projectDisplayName = declaration.Assembly.FullName;
                    languageAdapter = this.languageService.DefaultLanguageAdapter;
                    iconMoniker = ImageMonikers.OtherProject;
                }

                // The project node is found by display name, so two declarations from the same
                // project share one node. No declaration is attached to it.
                node = this.GetOrCreateNode( node, projectDisplayName, () => new CodeTreeNodeViewModel( iconMoniker, projectDisplayName, this.childrenSorter, DeclarationKind.Project, "<" + projectDisplayName + ">" ), null );

                if ( declaration is AssemblyDeclarationInfo )
                {
                    return node;
                }
            }

            // At most one of these casts succeeds. From it, the containing type and member are
            // derived so that members and parameters can be placed under their types.
            var type = declaration as TypeDeclarationInfo;
            var member = declaration as MemberDeclarationInfo;
            var parameter = declaration as ParameterDeclarationInfo;

            TypeDeclarationInfo? containingType = type;
            MemberDeclarationInfo? containingMember = member;

            if ( containingType == null )
            {
                if ( containingMember == null && parameter != null )
                {
                    // A parameter's parent is cast directly to a member declaration; the type is
                    // then taken from that member.
                    containingMember = (MemberDeclarationInfo) parameter.Parent;
                }

                if ( containingMember != null )
                {
                    containingType = containingMember.DeclaringType;
                }
            }

            // Namespace
            if ( this.groupByNamespace && containingType != null )
            {
                // A type without a namespace is grouped under a node named "No Namespace".
                node = this.AddPseudoNode(
                    node,
                    ImageMonikers.Namespace,
                    containingType.Namespace ?? "No Namespace",
                    DeclarationKind.Namespace );
            }

            // A type declaration always gets its own node. Members and parameters get a type node
            // above them only when type grouping is on; otherwise they attach directly to the
            // namespace, project or root node.
            if ( type != null || ( containingType != null && this.groupByType ) )
            {
                // Type.
                string typeName = GetRelativeName( languageAdapter.GetClassViewName( containingType, ClassViewNameOptions.None ), node );
                node = this.GetOrCreateNode( node, typeName, () => new CodeTreeNodeViewModel( ImageMonikers.Class, typeName, this.childrenSorter, DeclarationKind.Type ), containingType );


                if ( type != null )
                {
                    return node;
                }
            }

            if ( containingMember != null )
            {
                // Member.
                node = await this.GetMemberNodeAsync( node, containingMember, cancellationToken );
                if ( member != null )
                {
                    return node;
                }
            }


            if ( parameter != null )
            {
                return this.GetOrCreateNode( node, parameter.ParameterName, () => new CodeTreeNodeViewModel( ImageMonikers.Parameter, parameter.ParameterName, this.childrenSorter, DeclarationKind.Parameter ), declaration );
            }
            else
            {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Accessors are nested under the node of the member they belong to: the recursion first
        /// creates or finds that member's node and then adds the accessor beneath it.
        /// </summary>
        private async ValueTask<CodeTreeNodeViewModel> GetMemberNodeAsync(
            CodeTreeNodeViewModel parentTreeNode,
            MemberDeclarationInfo member,
            CancellationToken cancellationToken )
        {
            ILanguageAdapter languageAdapter = this.GetLanguageAdapter( member );

            // For accessors, add the method.
            if ( member.Kind == DeclarationKind.Accessor )
            {
                parentTreeNode = await this.GetMemberNodeAsync( parentTreeNode, ( (AccessorDeclarationInfo) member ).ParentMember, cancellationToken );
            }

            string memberName = GetRelativeName( languageAdapter.GetClassViewName( member, ClassViewNameOptions.None ), parentTreeNode );
            return this.GetOrCreateNode(
                parentTreeNode,
                memberName,
                () => new CodeTreeNodeViewModel(
                    ThemeService.SelectIcon( languageAdapter.GetDisplayDeclarationKind( member ) ),
                    memberName,
                    this.childrenSorter,
                    member.Kind ),
                member );
        }

        private ILanguageAdapter GetLanguageAdapter( DeclarationInfo? declaration )
        {
            // Falls back to the default adapter when the language service has none for the
            // declaration.
            return this.languageService.GetLanguageAdapter( declaration ) ?? this.languageService.DefaultLanguageAdapter;
        }

        /// <summary>
        /// Strips the longest matching ancestor path from name, checking the nearest ancestor
        /// first. If FullPath contains '&gt;', everything up to two characters past it is removed.
        /// For a FullPath such as "&lt;P&gt;.N" the prefix is "N.", so the name "N.C" becomes "C".
        /// If no ancestor matches, the name is returned unchanged.
        /// </summary>
        private static string GetRelativeName( string name, CodeTreeNodeViewModel? parent )
        {
            while ( parent != null )
            {
                string parentDisplayName = parent.FullPath + ".";

                int pseudoNodeSeparator = parent.FullPath.IndexOf( '>' );
                if ( pseudoNodeSeparator >= 0 )
                {
                    parentDisplayName = parentDisplayName.Substring( pseudoNodeSeparator + 2 );
                }

                if ( name.StartsWith( parentDisplayName ) )
                {
                    return name.Substring( parentDisplayName.Length );
                }

                parent = parent.Parent;
            }

            return name;
        }

        /// <summary>
        /// Namespace nodes are looked up and created by name only and never record a declaration,
        /// unlike GetOrCreateNode.
        /// </summary>
        private CodeTreeNodeViewModel AddPseudoNode(
            CodeTreeNodeViewModel parent,
            ImageMoniker icon,
            string name,
            DeclarationKind kind )
        {
            if ( parent.Children.TryGetValue( name, out CodeTreeNodeViewModel child ) )
            {
                return child;
            }
            else
            {
                child = new CodeTreeNodeViewModel( icon, name, this.childrenSorter, kind );

                parent.Children.Add( child );
                return child;
            }
        }

        /// <summary>
        /// Children are keyed by name, so a second declaration with the same name under the same
        /// parent is added to the existing node's Declarations list instead of creating a sibling.
        /// The callback runs only when the node has to be created.
        /// </summary>
        private CodeTreeNodeViewModel GetOrCreateNode(
            CodeTreeNodeViewModel parent,
            string name,
            CreateTreeNodeCallback createTreeNodeCallback,
            DeclarationInfo? declaration )
        {
            if ( !parent.Children.TryGetValue( name, out CodeTreeNodeViewModel child ) )
            {
                child = createTreeNodeCallback();
                parent.Children.Add( child );
            }

            if ( declaration != null )
            {
                child.Declarations.Add( declaration );
            }

            return child;
        }

        /// <summary>
        /// Walks the previous tree and the new tree side by side, matching children by Name. Only
        /// old nodes that were selected or expanded are looked at, and an old node with no match in
        /// the new tree is skipped together with its whole subtree.
        /// </summary>
        private void LoadState(
            CodeTreeNodeViewModel? oldParentState,
            CodeTreeNodeViewModel newParentNode,
            ref CodeTreeNodeViewModel? newSelectedNode )
        {
            if ( oldParentState == null )
            {
                return;
            }

            foreach ( CodeTreeNodeViewModel oldChildState in oldParentState.Children )
            {
                if ( oldChildState.IsSelected || oldChildState.IsExpanded )
                {
                    if ( newParentNode.Children.TryGetValue( oldChildState.Name, out CodeTreeNodeViewModel newChildNode ) )
                    {
                        newChildNode.IsExpanded = oldChildState.IsExpanded;
                        newChildNode.IsSelected = oldChildState.IsSelected;

                        // Children are sorted only for nodes that are shown expanded.
                        if ( newChildNode.IsExpanded )
                        {
                            newChildNode.SortChildren();
                        }

                        // If more than one old node was selected, the last one found in this
                        // depth-first walk becomes the returned selection.
                        if ( oldChildState.IsSelected )
                        {
                            newSelectedNode = newChildNode;
                        }

                        if ( oldChildState.Children != null )
                        {
                            this.LoadState( oldChildState, newChildNode, ref newSelectedNode );
                        }
                    }
                }
            }
        }
    }
}

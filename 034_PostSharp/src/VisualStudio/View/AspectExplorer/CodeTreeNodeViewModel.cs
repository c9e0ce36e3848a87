/*
 * Represents one node in a tree of code declarations, holding a display name, an icon, a
 * declaration kind, UI expansion and selection flags, referenced declarations, owned child nodes
 * and optional effects. A node's dotted full path is built by walking up the Parent chain and
 * joining each Id. Sorted children are computed lazily with the comparer given to the constructor,
 * then cached.
 */
using Microsoft.Build.Evaluation;
using Microsoft.VisualStudio.Imaging.Interop;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.View.ProjectTree;
using PostSharp.VisualStudio.ViewModel;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    [Freezable]
    internal sealed partial class CodeTreeNodeViewModel
    {
        public string Id { get; }
        public string Name { get; }
        public ImageMoniker Icon { get; }

        public bool IsExpanded { get; set; }
        public bool IsSelected { get; set; }

        public DeclarationKind Kind { get; }

        /// <summary>
        /// Gets the full path, where the segments of the path are separated by dots.
        /// </summary>
        public string FullPath
        => this.Parent?.FullPath is string parentPath ? parentPath + "." + this.Id : this.Id;
 
        /// <summary>
        /// Declarations are held by reference, so the node does not own them, while the nodes in
        /// Children below are owned as children.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        public AdvisableHashSet<DeclarationInfo> Declarations { get; } = new AdvisableHashSet<DeclarationInfo>();

        [Child(ItemsRelationship = RelationshipKind.Child)]
        public CodeTreeNodeViewModelCollection Children { get; } = new CodeTreeNodeViewModelCollection();

        [Reference]
        private ImmutableList<CodeTreeNodeViewModel> sortedChildren;

        [Reference]
        private readonly IComparer<CodeTreeNodeViewModel> childrenSorter;


        public ImmutableList<CodeTreeNodeViewModel> SortedChildren
        {
            get
            {
                this.SortChildren();
                return this.sortedChildren;
            }
        }

        /// <summary>
        /// Computes the order only while the cache is null, so the first call fixes the list that
        /// SortedChildren returns.
        /// </summary>
        public void SortChildren()
        {
            if (this.sortedChildren == null)
            {
                this.sortedChildren = this.Children.OrderBy(k => k, this.childrenSorter).ToImmutableList();
            }
        }


        [Parent]
        public CodeTreeNodeViewModel Parent { get; private set; }


        public CodeTreeNodeViewModel(
            ImageMoniker icon,
            string name,
            IComparer<CodeTreeNodeViewModel> childrenSorter,
            DeclarationKind kind,
            string id = default)
        {
            this.childrenSorter = childrenSorter;
            this.Name = name;
            this.Icon = icon;
            this.Kind = kind;
            // Id falls back to the name. With name "Foo" and no id, Id is "Foo", and under a
            // parent whose FullPath is "Ns" the FullPath is "Ns.Foo".
            this.Id = id ?? name;
        }

        [Child(ItemsRelationship = RelationshipKind.Reference)]
        public AdvisableCollection<object> Effects { get; set; }

        public void AddEffect(object effect)
        {
            // Effects stays null until the first effect is added, so code reading it must allow
            // for null.
            if (this.Effects == null)
            {
                this.Effects = new AdvisableCollection<object>();
            }

            this.Effects.Add(effect); ;
        }
    }
}

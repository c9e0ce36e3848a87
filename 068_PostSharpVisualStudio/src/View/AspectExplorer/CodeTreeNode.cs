using System.Linq;
using System.Windows.Forms;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    /// <summary>
    /// Represents a tree node derived from a <see cref="DeclarationInfo"/>.
    /// </summary>
    [ThreadAffine]
    internal sealed class CodeTreeNode : TreeNode
    {
        /// <summary>
        /// Gets the <see cref="DeclarationInfo"/> that the current
        /// node represents (can be <c>null</c>).
        /// </summary>
        [Reference]
        public DeclarationInfo Declaration { get; private set; }

        /// <summary>
        /// The collection is owned by this node as a child, but its items are only references, so
        /// removing an effect here leaves the effect object itself untouched.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        public AdvisableCollection<object> Effects { get; private set; }
    }
}

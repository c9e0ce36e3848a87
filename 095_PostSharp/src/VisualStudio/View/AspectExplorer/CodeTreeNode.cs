/*
 * Windows Forms tree node, bound to one thread, that links a displayed tree entry to a declaration
 * and its effects.
 */
namespace PostSharp.VisualStudio.View.AspectExplorer
{
    using System.Windows.Forms;

    using PostSharp.Patterns.Collections;
    using PostSharp.Patterns.Model;
    using PostSharp.Patterns.Threading;
    using PostSharp.VisualStudio.Model.Code;

    [ThreadAffine]
    internal sealed class CodeTreeNode : TreeNode
    {
        [Reference]
        public DeclarationInfo Declaration { get; private set; }

        /// <summary>
        /// Owns the collection but only references its items.
        /// </summary>
        [Child(ItemsRelationship = RelationshipKind.Reference)]
        public AdvisableCollection<object> Effects { get; private set; }
    }
}

/*
 * Abstract hook that creates a tree node for a declaration under a given parent node.
 */
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    internal abstract class CodeTreeNodeFactory
    {
        public abstract CodeTreeNode CreateTreeNode(CodeTreeNode parentNode, DeclarationInfo declaration);
    }
}

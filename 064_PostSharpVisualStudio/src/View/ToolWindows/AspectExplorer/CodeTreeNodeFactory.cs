/*
 * Abstract hook for making a CodeTreeNode for a declaration under a given parent node.
 */
namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    using PostSharp.VisualStudio.Model.Code;

    abstract class CodeTreeNodeFactory
    {
        public abstract CodeTreeNode CreateTreeNode( CodeTreeNode parentNode, DeclarationInfo declaration );
    }
}

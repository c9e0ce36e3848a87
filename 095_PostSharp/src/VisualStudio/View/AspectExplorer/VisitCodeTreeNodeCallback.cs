/*
 * Declares a delegate type that takes one CodeTreeNode and returns nothing.
 */
namespace PostSharp.VisualStudio.View.AspectExplorer
{
    internal delegate void VisitCodeTreeNodeCallback( CodeTreeNode treeNode );
}

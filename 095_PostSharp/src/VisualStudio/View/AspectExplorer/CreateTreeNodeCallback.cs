/*
 * Declares a parameterless delegate type whose invocation yields a CodeTreeNode instance.
 */
namespace PostSharp.VisualStudio.View.AspectExplorer
{
    internal delegate CodeTreeNode CreateTreeNodeCallback();
}

/*
 * Declares two delegate types for the Aspect Explorer tree: one takes nothing and returns a new
 * CodeTreeNode, the other receives an existing node and returns nothing.
 */
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms.Integration;
using System.Windows.Forms;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Model.Project;
using PostSharp.VisualStudio.PostSharpVisualStudioV9;
using PostSharp.VisualStudio.Utilities;
using PostSharp.VisualStudio.Services.Aspects;
using EnvDTE;
using EnvDTE80;

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    delegate CodeTreeNode CreateTreeNodeCallback();
    delegate void VisitCodeTreeNodeCallback(CodeTreeNode treeNode);
}

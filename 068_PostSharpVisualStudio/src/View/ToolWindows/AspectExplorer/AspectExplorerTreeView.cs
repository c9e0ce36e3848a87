/*
 * Declares two callback delegate types over CodeTreeNode: one returns a newly made node, the other
 * receives a node to visit.
 */
using System.Windows.Forms;
using PostSharp.VisualStudio.View.ProjectBrowser;
using Microsoft.VisualStudio.Shell.Interop;
using System.Windows.Forms.Design;
using PostSharp.VisualStudio.Services.VisualStudio;

namespace PostSharp.VisualStudio.View.ToolWindows.AspectExplorer
{
    delegate CodeTreeNode CreateTreeNodeCallback();

    delegate void VisitCodeTreeNodeCallback( CodeTreeNode treeNode );

}

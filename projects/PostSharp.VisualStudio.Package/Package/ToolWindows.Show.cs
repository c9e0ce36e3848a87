using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using PostSharp.Settings;
using PostSharp.VisualStudio.View.AspectExplorer;
using PostSharp.VisualStudio.View.Metrics;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// The static openers of the Aspect Explorer and metrics windows that the package's commands (034's
    /// <c>PostSharpPackage.ProjectAndWindowCommands.cs</c>) call on the window classes; in no part. They show the pane's frame; the windows show
    /// the open solution (the IDE's), whose path the callers give.
    /// </summary>
    internal static class ToolWindowOpeners
    {
        extension( AspectExplorerToolWindow )
        {
            public static Task ShowAspectExplorerToolWindow( WindowPane pane, string solutionFilePath ) => Show( pane, solutionFilePath );
        }

        extension( MetricsToolWindow )
        {
            public static Task ShowMetricsToolWindow( WindowPane pane, string solutionFilePath ) => Show( pane, solutionFilePath );
        }

        private static Task Show( WindowPane pane, string solutionFilePath )
        {
            TraceUtility.TraceInformation( "Showing {0} for {1}.", pane.GetType().Name, solutionFilePath );

            var frame = (IVsWindowFrame) ( (ToolWindowPane) pane ).Frame;
            ExceptionHandler.ThrowOnFailure( frame.Show(), "IVsWindowFrame.Show failed." );

            return Task.CompletedTask;
        }
    }
}

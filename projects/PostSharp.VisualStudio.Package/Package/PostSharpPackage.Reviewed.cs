using System;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Settings;
using PostSharp.Settings.ErrorHandling;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Package
{
    /// <summary>
    /// The members of the package that its commands (034's <c>PostSharpPackage.ProjectAndWindowCommands.cs</c>) call and that no part holds.
    /// </summary>
    public sealed partial class PostSharpPackage
    {
        /// <summary>
        /// Reports an exception that a command met (the settings' exception handler traces and reports it).
        /// </summary>
        private static void PostTelemetry( Exception exception ) => ExceptionHandler.OnException( exception );

        /// <summary>
        /// Runs a command's logic on the context that its requirements ask for, after the licence review: the licence
        /// scan is run again and its result traced with the command's message; the logic continues whatever the review
        /// finds (the callers' comment), it unlocks nothing.
        /// </summary>
        private async Task RunReviewedLogic( QuickActionRequirements requirements, string message, Func<QuickActionContext, Task> logic )
        {
            var solution = this.services.WorkspaceService.Solution;

            if ( solution == null || ( requirements == QuickActionRequirements.NonEmptySolution && !solution.Projects.Any() ) )
            {
                TraceUtility.TraceInformation( "{0}: the solution is empty.", message );
                return;
            }

            var licensingService = this.services.LicensingService;
            licensingService.Refresh();
            TraceUtility.TraceInformation( "{0}: evaluation licence: {1}.", message, licensingService.IsEvaluation );

            await logic( this.services.QuickActionContextFactory.Create( solution ) );
        }
    }
}

/*
 * Looks up logging profiles for one project or for a whole solution.
 */
using System.Collections.Generic;
using PostSharp.VisualStudio.Model.ProjectSystem;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;

internal interface ILoggingProfileRepository
{
    IList<LoggingProfile> GetLogProfiles(PsProjectInfo project);

    IList<LoggingProfile> GetLogProfiles(PsSolutionInfo solution);
}

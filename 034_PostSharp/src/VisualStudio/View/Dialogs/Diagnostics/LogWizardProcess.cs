/*
 * Builds the page sequence for a logging wizard run from a quick-action context. GetPartsAsync
 * first loads the logging profiles of the target project, or of the solution, into LogProfiles. It
 * then returns an optional multicast targeting part followed by the log options page, which
 * receives both the model and this process.
 */
namespace PostSharp.VisualStudio.View.Dialogs.Diagnostics;

using PostSharp.Extensibility;
using PostSharp.Patterns.Common;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.QuickAction;
using PostSharp.VisualStudio.Services.QuickAction.Actions.Diagnostics;
using PostSharp.VisualStudio.View.Dialogs.Multicast;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

[ThreadAffine]
public sealed partial class LogWizardProcess : IWizardProcess
{
    [Reference]
    private ILoggingProfileRepository? loggingProfileRepository;

    public LogWizardProcess(LogActionInstance model)
    {
        this.Model = model;
        this.ImportServices();
    }

    [Reference]
    private LogActionInstance Model { get; set; }

    public async Task<IWizardPart[]> GetPartsAsync(IWizardController controller)
    {
        // Solution contexts and shared projects yield null, so profiles come from the solution;
        // otherwise the first target project is used, or null when there is none.
        var project = this.Model.Context.ContextKind == QuickActionContextKind.Solution || this.Model.Context.Project.IsShared ? null : this.Model.Context.TargetProjects.FirstOrDefault();

        this.LogProfiles = project != null ? this.loggingProfileRepository.GetLogProfiles(project) : this.loggingProfileRepository.GetLogProfiles(this.Model.Context.Solution);

        List<IWizardPart> parts = new();

        // The multicast part is skipped only when the action targets a single member declaration;
        // any other context gets it ahead of the options page.
        if (this.Model.Context.ContextKind != QuickActionContextKind.Declaration ||
            this.Model.Context.CodeElement.Kind != CodeElementKind.Member)
        {
            parts.Add(await new MulticastWizardProcess(this.Model.State.MulticastOptions, this.Model.Context).ToWizardPartAsync(controller));
        }

        // The options page is always the last part.
        parts.Add(new LogOptionsPage(controller, this.Model, this));

        return parts.ToArray();
    }

    [Reference]
    public IList<LoggingProfile>? LogProfiles { get; private set; }
}

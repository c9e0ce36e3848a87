using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.Services.QuickAction;

/// <summary>
/// Provides access to instances of <see cref="QuickActionContext"/>.
/// </summary>
public interface IQuickActionContextFactory : IAsyncInitializedService
{
    QuickActionContext Create(PsProjectInfo project);

    QuickActionContext Create(PsSolutionInfo solution);
}

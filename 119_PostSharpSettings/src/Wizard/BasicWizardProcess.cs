using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Wizard;

/// <summary>
/// Basic implementation of the <see cref="IWizardProcess"/> interface. Stores the wizard
/// parts as injected collection.
/// </summary>
[Immutable]
public class BasicWizardProcess : IWizardProcess
{
    [Child] private ImmutableArray<IWizardPart> wizardParts;

    public BasicWizardProcess(IWizardPart[] wizardParts)
    {
        this.wizardParts = ImmutableArray.Create( wizardParts );
    }

    public Task<IWizardPart[]> GetPartsAsync( IWizardController controller )
    {
        var parts = wizardParts;
        foreach (var part in parts)
            part.Controller = controller;

        return Task.FromResult( wizardParts.ToArray() )!;
    }
}

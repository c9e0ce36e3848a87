/*
 * Holds one boolean flag; the constructor hands the options service and the name "NuGetOptions" to
 * the base Options class.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Configuration;

/// <summary>
/// PostSharp's Synchronized aspect lets only one thread at a time access this instance's members.
/// </summary>
[Synchronized]
internal class NuGetOptions : Options, INuGetOptions
{
    public NuGetOptions(IOptionsService optionsService) : base(optionsService, nameof(NuGetOptions))
    {
    }

    private bool alwaysUseNuget;

    public bool AlwaysUseNuget
    {
        get => this.alwaysUseNuget;
        set => this.alwaysUseNuget = value;
    }
}

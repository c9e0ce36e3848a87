/*
 * Adds one read-write NuGet flag on top of the shared options contract.
 */
namespace PostSharp.VisualStudio.Services.Configuration;

public interface INuGetOptions : IOptions
{
    bool AlwaysUseNuget { get; set; }
}

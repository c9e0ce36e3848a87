/*
 * Tells whether a Roslyn project references PostSharp: some metadata reference's display string
 * must end in "PostSharp.dll", compared without regard to case.
 */
using System.Linq;
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
    internal static class ProjectExtensions
    {
        public static bool IsPostSharpInstalled(this Project project)
        {
            return project.MetadataReferences.Any(r => r.Display.EndsWith("PostSharp.dll", System.StringComparison.OrdinalIgnoreCase));
        }
    }
}

/*
 * Helpers over a Roslyn project: one scans metadata references for a library by file name, and two
 * split a project name of the form 'Name (target)'.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.Services.Language
{
    internal static class RoslynProjectExtensions
    {
        public static bool IsPostSharpInstalled(this Project project)
            => project.MetadataReferences.Any(r => r.Display.EndsWith("PostSharp.dll", StringComparison.OrdinalIgnoreCase));

        public static string GetProjectNameWithoutTarget(this Project project)
        {
            int lpar = project.Name.LastIndexOf('(');
            // A '(' at index 0 does not count, so such a name comes back whole.
            if (lpar > 0)
            {
                return project.Name.Substring(0, lpar).TrimEnd();
            }

            return project.Name;
        }

        public static string GetTargetFramework(this Project project)
        {
            if (project.Name.EndsWith(")"))
            {
                int lpar = project.Name.LastIndexOf('(');
                if (lpar > 0)
                {
                    // 'Lib (net472)' has '(' at 4 and length 12, giving Substring(5, 6) =
                    // 'net472'.
                    return project.Name.Substring(lpar + 1, project.Name.Length - lpar - 2);
                }
            }

            return null;
        }
    }
}

/*
 * Resolves the directory PostSharp reads for a framework kind by expanding a
 * PostSharpDirectory-based path through the project's evaluator.
 */
using System;
using PostSharp.Sdk.Extensibility;

internal static class FrameworkDirectories
{
    public static string GetFrameworkDirectory(Project project, FrameworkKind frameworkType)
    {
        switch (frameworkType)
        {
            case FrameworkKind.NetClassics:
                return project.Evaluate("{$PostSharpDirectory}\\.NetFramework-v2.0");

            case FrameworkKind.NetPortable:
                return project.Evaluate("{$PostSharpDirectory}\\.NetPortable-v4.0");

            // Any kind other than the two handled ones ends in an exception.
            default:
                throw new Exception("Invalid framework type specified.");
        }
    }
}

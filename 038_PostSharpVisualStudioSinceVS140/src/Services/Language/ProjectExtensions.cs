/*
 * Reports whether a Roslyn project has a metadata reference whose display string ends with
 * "PostSharp.dll", ignoring case.
 */
using System;
using System.Linq;

using Microsoft.CodeAnalysis;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
  internal static class ProjectExtensions
  {
    public static bool IsPostSharpInstalled( this Project project )
    {
      return project.MetadataReferences.Any( r => r.Display.EndsWith( "PostSharp.dll", StringComparison.OrdinalIgnoreCase ) );
    }
  }
}

/*
 * Declares a sealed Visual Studio package type that adds no members, so its behavior comes
 * entirely from the Shell Package base class.
 */
using System.ComponentModel.Design;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

#pragma warning disable CS1591

namespace PostSharp.VisualStudio.Package
{
    public sealed class VsPackage : Microsoft.VisualStudio.Shell.Package
    {
    }
}

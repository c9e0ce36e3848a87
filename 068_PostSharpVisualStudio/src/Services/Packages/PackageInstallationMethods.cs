/*
 * Bit flags for package installation methods, combinable with bitwise OR.
 */
using System;

namespace PostSharp.VisualStudio.Services.Packages;

[Flags]
public enum PackageInstallationMethods
{
    NuGet = 1,
    Folder = 2,
    NewFolder = 4,
    /// <summary>
    /// 7 is 1 | 2 | 4, so All sets every method.
    /// </summary>
    All = 7
}

/*
 * Answers the same installation queries, keyed by VsxPackage instead of a package requirement.
 */
using System;

namespace PostSharp.HQ.Vsx
{
    internal interface IVsxRepository
    {
        bool IsVisualStudioInstalled(string version);
        bool IsVsxInstalled(string vsVersion, VsxPackage package, Version minimalVersion);
        Version GetVsxInstalledVersion(string vsVersion, VsxPackage package);
    }
}

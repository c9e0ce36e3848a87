/*
 * Checks whether a Visual Studio version is installed and which version of a VSIX package it
 * holds.
 */
using System;

namespace PostSharp.HQ.Vsx
{
    internal interface IVsxInstallationChecker
    {
        bool IsVisualStudioInstalled(string version);
        bool IsVsxInstalled(string vsVersion, VsixPackageRequirement package, Version minimalVersion);
        Version GetVsxInstalledVersion(string vsVersion, VsixPackageRequirement package);
    }
}

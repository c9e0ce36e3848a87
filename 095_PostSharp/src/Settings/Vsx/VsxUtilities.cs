/*
 * Decides whether a Visual Studio extension package must be installed or updated. It scans every
 * version key in VsVersions, keeps those the package supports, and asks the injected repository
 * about each.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Aspects;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Vsx
{
  [Immutable]
  internal class VsxUtilities
  {
    public const string PostSharpVsixPackageId = "B1E3658F-0093-4C51-B4D2-5B31354F3E77";

    /// <summary>
    /// All answers about installed Visual Studio versions and extensions come from this repository.
    /// </summary>
    [Reference] private readonly IVsxRepository vsxRepository;

    public static readonly VsxPackage PostSharpToolsVs12Package;

    public static readonly VsxPackage PostSharpToolsVs14Package;
    
    public static readonly VsxPackage PostSharpToolsVs15Package;

    public static readonly VsxPackage PostSharpToolsVs16Package;

    public static readonly VsxPackage PostSharpToolsBackwardCompatibilityPackage;

    private static readonly Dictionary<string, string> visualStudioUpdateNames;

    #region "Public Static: VsxPackages

    public static readonly VsxPackage[] PostSharpVsxPackages;

    #endregion

    /// <summary>
    /// True only when both checks pass. For example, a package that supports only 14.0, on a
    /// machine with VS2015 installed but without the package at its RequiredVersion, returns true.
    /// </summary>
    public bool MustInstallVsx(VsxPackage package)
    {
      var applicableForInstalledVisualStudio =
        VsVersions.Keys.Any(v => package.IsVsSupported(v) && this.vsxRepository.IsVisualStudioInstalled(v));

      return applicableForInstalledVisualStudio && this.MustInstallVsxUnobtrusiveForPackage(package);
    }

    public bool MustInstallVsxUnobtrusive(VsxPackage package)
    {
      return !VsVersions.Keys.Any(v => package.IsVsSupported(v) && this.vsxRepository.IsVsxInstalled(v, package,
        package.RequiredVersion)); 
    }

    /// <summary>
    /// Same check as the one-argument overload, but compares against minimalVersion instead of
    /// RequiredVersion.
    /// </summary>
    public bool MustInstallVsxUnobtrusive(VsxPackage package, Version minimalVersion)
    {
      return !VsVersions.Keys.Any(v => package.IsVsSupported(v) && this.vsxRepository.IsVsxInstalled(v, package, minimalVersion)); 
    }

    /// <summary>
    /// True if any supported version reports that an update is required. This method does not
    /// itself check that Visual Studio is installed.
    /// </summary>
    public bool MustUpdateVsx(VsxPackage package)
    {
      return VsVersions.Keys.Any(v => package.IsVsSupported(v) && this.vsxRepository.IsVsxUpdateRequired(v, package)); 
    }

    private bool IsApplicableForInstalledVisualStudio(VsxPackage package)
    {
      return VsVersions.Keys.Any(v => package.IsVsSupported(v) && this.vsxRepository.IsVisualStudioInstalled(v));
    }

    private bool MustInstallVsxUnobtrusiveForPackage(VsxPackage package)
    {
      return this.MustInstallVsxUnobtrusive(package);
    }
 
    #region "Public Static: Visual Studio Version Support for VSX Packages"

    /// <summary>
    /// Keys are the version strings passed to the repository. The values are display names that
    /// this class never reads.
    /// </summary>
    public static readonly Dictionary<string, string> VsVersions =
      new Dictionary<string, string> { { "12.0", "VS2013" }, { "14.0", "VS2015" }, { "15.0", "VS2017" }, { "16.0", "VS2019" } };

    #endregion
  }
}

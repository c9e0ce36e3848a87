/*
 * Describes a Visual Studio extension package as an immutable value. The constructor checks and
 * stores the package's identity, version requirements and optional prerequisite list. The query
 * methods report whether a given Visual Studio version or update level fits the package, and where
 * its local VSIX file is. The version checks only read stored values, so they can be called in any
 * order after construction.
 */
using System;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Vsx
{
  [Immutable]
  internal sealed class VsxPackage
  {
#pragma warning disable 3010
    public VsxPackage(string id, string name, bool allUsers, string keyFileName, Version requiredVersion, string searchTerm,
                      string localVsixFileName, Version requiredVsSkuVersion, Version minimalVsUpdateUpdateVersion,
                      string requiredFramework = null,
                      PrerequisitePackage[] prerequisites = null)
#pragma warning restore 3010
    {
      // A package must be findable either by search term or by a local VSIX file; if both are null
      // or empty, construction fails.
      if (string.IsNullOrEmpty(searchTerm) && string.IsNullOrEmpty(localVsixFileName))
      {
        throw new ArgumentException(
          "At least one of searchTerm or localVsixFileName arguments has to be specified.");
      }

      this.Id = id;
      this.Name = name;
      this.AllUsers = allUsers;
      this.KeyFileName = keyFileName;
      this.RequiredVersion = requiredVersion;
      this.SearchTerm = searchTerm;
      this.LocalVsixFileName = localVsixFileName;
      this.RequiredVsSkuVersion = requiredVsSkuVersion;
      this.MinimalVsUpdateVersion = minimalVsUpdateUpdateVersion;
      this.RequiredFramework = requiredFramework;
      // A null prerequisite list becomes an empty array, so Prerequisites is never a default
      // ImmutableArray and can be enumerated directly.
      this.Prerequisites = prerequisites != null ? ImmutableArray.Create(prerequisites) : ImmutableArray<PrerequisitePackage>.Empty;
    }

    public string KeyFileName { get; private set; }

    [Reference]
    public Version RequiredVersion { get; private set; }

    public string Id { get; private set; }
    public string Name { get; private set; }

    public bool AllUsers { get; private set; }

    public string SearchTerm { get; private set; }

    [Reference]
    public Version MinimalVsUpdateVersion { get; private set; }

    public string LocalVsixFileName { get; private set; }
    
    [Reference]
    public Version RequiredVsSkuVersion { get; private set; }

    public string RequiredFramework { get; private set; }

    // VSX pacakges may have prerequisites.
    [Child]
    public ImmutableArray<PrerequisitePackage> Prerequisites { get; private set; }

    public bool IsVsSupported(string vsVersion)
    {
      // Version.Parse throws on text such as "VS2015", so callers must pass numeric keys like
      // "14.0".
      return this.IsVsSupported(Version.Parse(vsVersion));
    }

    public bool IsVsSupported(Version vsVersion)
    {
      // Only major and minor are compared: a RequiredVsSkuVersion of 14.0 accepts 14.0.25420.1 but
      // rejects 15.0.
      return vsVersion.Major == this.RequiredVsSkuVersion.Major &&
             vsVersion.Minor == this.RequiredVsSkuVersion.Minor;
    }

    public bool IsVsUpdateSufficient(Version detectedVsUpdateVersion)
    {
      // A missing detected or minimal update version counts as sufficient; otherwise, for example,
      // a minimal 14.0.3 against a detected 14.0.2 gives false.
      return (detectedVsUpdateVersion == null || this.MinimalVsUpdateVersion == null) ||
             (this.MinimalVsUpdateVersion <= detectedVsUpdateVersion);
    }

    public string GetLocalVsixFileName()
    {
      if (string.IsNullOrEmpty(this.LocalVsixFileName))
      {
        throw new InvalidOperationException(string.Format("Package {0} has no local VSIX file name specified.", this.Name));
      }

      // The relative file name is resolved against the folder of the assembly that defines
      // VsxPackage, not against the current directory.
      return Path.Combine(Path.GetDirectoryName(typeof(VsxPackage).Assembly.Location), this.LocalVsixFileName);
    }   
  }
}

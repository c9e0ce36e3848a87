using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.CodeModel
{
  /// <summary>
  /// A factory for <see cref="ProjectReference"/>, which creates new instance of different subclasses of
  /// <see cref="ProjectReference"/> depending on the kind of project references.
  /// </summary>
  internal class ProjectReferenceFactory
  {
    private readonly IPlatformContext platformContext;
    private readonly Dictionary<string, ProjectReference> cache;

    public ProjectReferenceFactory( IPlatformContext platformContext )
    {
      this.platformContext = platformContext;
      this.cache = new Dictionary<string, ProjectReference>( StringComparer.Ordinal );
    }

    /// <summary>
    /// Create or retrieves an instance of <see cref="ProjectReference"/> for a given path.
    /// </summary>
    /// <param name="referencePath">The path of the project reference.</param>
    /// <returns>An initialized instance of <see cref="ProjectReference"/>.</returns>
    public ProjectReference Create( string referencePath )
    {
      ProjectReference projectReference;

      if (cache.TryGetValue( referencePath, out projectReference))
        return projectReference;

      using ( CoreBenchmark.PlatformContext?.Measure("ProjectReferenceFactory") )
      {
        CoreTrace.PlatformContext?.WriteLine( "Loading project reference: " + referencePath );
        var sdkAssemblyRepository = this.platformContext.SdkAssemblyRepository;

        FrameworkName sdkFrameworkName;

        if ( sdkAssemblyRepository != null &&
              (sdkFrameworkName = sdkAssemblyRepository.GetFrameworkNameFromPath(referencePath)) != null)
        {
          return new FrameworkProjectReference(referencePath, sdkFrameworkName, this.platformContext.NativePlatform);
        }

        // Otherwise, try ReferenceAssemblies or NuGet.

        ProjectReference result;
        using ( CoreBenchmark.PlatformContext?.Measure("ProjectReferenceFactory.TargetingPackProjectReference") )
        {
          result = TargetingPackProjectReference.TryCreate(this.platformContext, referencePath);
        }

        if (result == null)
        {
          using ( CoreBenchmark.PlatformContext?.Measure("ProjectReferenceFactory.PackageReference") )
          {
            result = PackageProjectReference.TryCreate(this.platformContext, referencePath,
                  this.platformContext.NativePlatform);
          }
        }

        if (result == null)
        {
          using ( CoreBenchmark.PlatformContext?.Measure("ProjectReferenceFactory.FileProjectReference") )
          {
            result = new FileProjectReference(referencePath, this.platformContext.NativePlatform);
          }
        }


        this.cache[referencePath] = result;

        return result;
      }
    }
  }
}

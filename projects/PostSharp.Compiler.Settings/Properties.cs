using System.Reflection;

// ApplicationInfo reads the product version from the file version of this assembly.
[assembly: AssemblyFileVersion( BuildInfo.VersionString )]
[assembly: AssemblyVersion( BuildInfo.VersionString )]

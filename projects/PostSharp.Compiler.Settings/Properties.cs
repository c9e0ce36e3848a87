using System.Reflection;

// The version of the 6.1 line that these settings classes were written for (095's build information).
[assembly: AssemblyFileVersion( BuildInfo.VersionString )]
[assembly: AssemblyVersion( BuildInfo.VersionString )]

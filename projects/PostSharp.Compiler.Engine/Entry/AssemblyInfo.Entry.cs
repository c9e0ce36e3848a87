using System.Reflection;
using System.Runtime.CompilerServices;

// The hosts drive the engine through its internal entry types (early benchmarks, traces, the message formatter).
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Hosting" )]
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Hosting.Tests" )]

// The logging plug-in imports the metadata emitter service (internal) into its profile task.
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Weaver" )]

// The version that the engine reports (ApplicationInfo reads the file version of this assembly).
[assembly: AssemblyFileVersion( BuildInfo.VersionString )]
[assembly: AssemblyInformationalVersion( BuildInfo.VersionString + "-" + BuildInfo.Maturity )]

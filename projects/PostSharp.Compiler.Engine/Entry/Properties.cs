using System.Runtime.CompilerServices;

// The hosting program (101's Program) creates the engine's message formatter and reads its early benchmarks,
// traces and licence events, which the engine keeps internal.
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Hosting" )]

// The version of the engine's line (082's BuildInfo, 6.4.2); the build client compares the engine file's version
// with its own, and ApplicationInfo reads it for the banner.
[assembly: System.Reflection.AssemblyFileVersion( BuildInfo.VersionString )]

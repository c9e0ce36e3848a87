using System.Runtime.CompilerServices;

// The hosting program (101's Program) creates the engine's message formatter and reads its early benchmarks,
// traces and licence events, which the engine keeps internal.
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Hosting" )]

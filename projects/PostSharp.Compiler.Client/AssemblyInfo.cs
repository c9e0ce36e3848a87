using System.Runtime.CompilerServices;

// The MSBuild tasks use the client's internal helpers (logger extensions, pipe client).
[assembly: InternalsVisibleTo("PostSharp.MSBuild")]
[assembly: InternalsVisibleTo("dotnet-compile-postsharp")]

// The pipe server of the compiler host serves the same protocol (packets, endpoints, pipe stream).
[assembly: InternalsVisibleTo("PostSharp.Compiler.Hosting")]

// The hosting tests write the pipe server's requests and read its packets.
[assembly: InternalsVisibleTo("PostSharp.Compiler.Hosting.Tests")]

// The HQ program of the 3.x line (105) implements the extension repository with the package records of its extension installer.
[assembly: InternalsVisibleTo("PostSharp.HQ.v3.0")]

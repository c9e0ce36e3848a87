using System.Runtime.CompilerServices;

// The MSBuild tasks use the client's internal helpers (logger extensions, pipe client).
[assembly: InternalsVisibleTo("PostSharp.MSBuild")]
[assembly: InternalsVisibleTo("dotnet-compile-postsharp")]

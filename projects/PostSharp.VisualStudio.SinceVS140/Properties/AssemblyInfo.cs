using System.Runtime.CompilerServices;

// The Roslyn helpers (node identifiers and finders, name visitors) are internal; the tests drive them directly.
[assembly: InternalsVisibleTo( "PostSharp.VisualStudio.SinceVS140.Tests" )]

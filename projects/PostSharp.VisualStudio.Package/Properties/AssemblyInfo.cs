using System.Runtime.CompilerServices;

// The code parsers and the property storage are internal; the tests drive them directly.
[assembly: InternalsVisibleTo( "PostSharp.VisualStudio.Package.Tests" )]

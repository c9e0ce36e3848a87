using System.Runtime.CompilerServices;

// The converter is internal; its tests call it as the program's /convert and /remove commands do.
[assembly: InternalsVisibleTo( "PostSharp.HQ.Tests" )]

using System.Runtime.CompilerServices;

// The converter is internal; its tests call it as the program's /convert and /remove commands do.
[assembly: InternalsVisibleTo( "PostSharp.HQ.Tests" )]

// The converter window (071) and the old settings windows (123) convert projects with the same converter and entries.
[assembly: InternalsVisibleTo( "PostSharp.Convert" )]
[assembly: InternalsVisibleTo( "PostSharp.UI" )]

// The HQ program of the 3.x-4.3 line (105) reads the same link table and opens this program's splash screen, which it
// calls by the same full name.
[assembly: InternalsVisibleTo( "PostSharp.HQ.v3.0" )]

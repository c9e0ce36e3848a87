using System.Runtime.CompilerServices;

// The logging backend writes log files through the internal structures and pages; the viewer reads them.
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Frigate.Viewer" )]
[assembly: InternalsVisibleTo( "PostSharp.Frigate.Tests" )]
[assembly: InternalsVisibleTo( "PostSharp.Frigate.Viewer.Tests" )]

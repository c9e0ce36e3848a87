using System.Runtime.CompilerServices;

// The members marked [ExplicitCrossPackageInternal] are internal members shared with the other pattern libraries,
// the logging backends and the log-file library.
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Model" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Threading" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Caching" )]
[assembly: InternalsVisibleTo( "PostSharp.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Serilog" )]
[assembly: InternalsVisibleTo( "PostSharp.VisualStudio.Package" )]

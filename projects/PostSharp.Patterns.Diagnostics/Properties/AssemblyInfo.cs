using System.Runtime.CompilerServices;

// The members marked [ExplicitCrossPackageInternal] are internal members shared with the backends built apart and
// the log-file library.
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Serilog" )]

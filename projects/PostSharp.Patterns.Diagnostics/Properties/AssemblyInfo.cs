using System.Runtime.CompilerServices;

// The members marked [ExplicitCrossPackageInternal] are internal members shared with the backends built apart and
// the log-file library, and with the weaver's logging plug-in (LoggingBuildTimeConfiguration.Merge).
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Serilog" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Weaver" )]

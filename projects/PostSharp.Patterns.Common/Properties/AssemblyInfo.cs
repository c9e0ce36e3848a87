using System.Runtime.CompilerServices;

// The members marked [ExplicitCrossPackageInternal] are internal members shared with the other pattern libraries,
// the logging backends, the log-file library and the logging plug-in (AssertionFailedException).
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Weaver" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Model" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Threading" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Caching" )]
[assembly: InternalsVisibleTo( "PostSharp.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Frigate" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Diagnostics.Backends.Serilog" )]
[assembly: InternalsVisibleTo( "PostSharp.VisualStudio.Package" )]

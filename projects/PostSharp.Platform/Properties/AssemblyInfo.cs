using System.Runtime.CompilerServices;

// The layer's classes are internal, as in the assemblies that compiled them in; these assemblies use them.
[assembly: InternalsVisibleTo( "PostSharp" )]
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Engine" )]
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Hosting" )]
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Hosting.CommandLine" )]
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Client" )]
[assembly: InternalsVisibleTo( "PostSharp.MSBuild" )]
[assembly: InternalsVisibleTo( "PostSharp.Platform.Tests" )]

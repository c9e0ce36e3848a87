using System.Runtime.CompilerServices;

// The weaver sets the current project and reads internal state of aspects.
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Engine" )]
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Hosting" )]

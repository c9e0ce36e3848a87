using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo( "PostSharp.Compiler.Engine.Tests" )]

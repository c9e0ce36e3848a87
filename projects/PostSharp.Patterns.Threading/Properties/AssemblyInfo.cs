using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo( "PostSharp.Patterns.Threading.Tests" )]

using System.Runtime.CompilerServices;

// The tests run the pipe server's actuator on a request.
[assembly: InternalsVisibleTo( "PostSharp.Compiler.Hosting.Tests" )]

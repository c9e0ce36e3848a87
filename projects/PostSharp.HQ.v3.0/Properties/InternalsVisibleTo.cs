using System.Runtime.CompilerServices;

// The unregistration task is internal; its test runs it as the licence view's Remove does.
[assembly: InternalsVisibleTo( "PostSharp.HQ.Tests" )]

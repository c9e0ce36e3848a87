using System.Runtime.CompilerServices;

// The extension setup's utilities are internal; their test asks them with a repository of its own.
[assembly: InternalsVisibleTo( "PostSharp.Settings.Tests" )]

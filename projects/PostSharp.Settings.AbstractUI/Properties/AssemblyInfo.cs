using System.Runtime.CompilerServices;

// The tests drive the licence view models, which are internal.
[assembly: InternalsVisibleTo( "PostSharp.Settings.UI.Tests" )]

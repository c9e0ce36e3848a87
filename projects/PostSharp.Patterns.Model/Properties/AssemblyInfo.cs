using System.Runtime.CompilerServices;

// The members marked [ExplicitCrossPackageInternal] (thread-awareness contracts, collection advices) are internal
// members shared with the threading library and the tests.
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Threading" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Model.Tests" )]
[assembly: InternalsVisibleTo( "PostSharp.Patterns.Threading.Tests" )]

using System;

namespace PostSharp.Settings
{
    /// <summary>
    /// Checks of the program's own invariants. Declared in no part: written from its caller (the progress process
    /// of the wizard, which checks that a task provider gives a list).
    /// </summary>
    internal static class Invariant
    {
        public static T EnsureNotNull<T>( T value )
            where T : class
            => value ?? throw new InvalidOperationException( "Unexpected null value." );
    }
}

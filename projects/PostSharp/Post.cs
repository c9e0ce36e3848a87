using System;

namespace PostSharp
{
    /// <summary>
    /// Calls that the weaver checks and replaces at build time.
    /// </summary>
    public static class Post
    {
        /// <summary>
        /// Casts <paramref name="instance"/> to <typeparamref name="TTarget"/>, an interface that an aspect applied to
        /// <typeparamref name="TSource"/> introduces. The weaver checks at build time that the aspect introduces it; in
        /// an assembly that was not woven the interface is missing and the cast fails
        /// (<see cref="InvalidCastException"/>).
        /// </summary>
        public static TTarget Cast<TSource, TTarget>( TSource instance )
            where TSource : class
            where TTarget : class
        {
            return (TTarget) (object) instance;
        }
    }
}

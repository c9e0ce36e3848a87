namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Extension methods for <see cref="IQuickActionFilter"/>.
    /// </summary>
    public static class QuickActionFilterExtensions
    {
        /// <summary>
        /// Negates the current filter.
        /// </summary>
        public static IQuickActionFilter Negate( this IQuickActionFilter filter )
        {
            return new Filters.NegateFilter( filter );
        }

        /// <summary>Returns a new filter that includes the result of <b>this</b> and <paramref name="b">b</paramref> filters.</summary>
        public static IQuickActionFilter Or( this IQuickActionFilter a, IQuickActionFilter b )
        {
            return new Filters.OrFilter( new[] { a, b } );
        }
    }
}

/*
 * Extension methods that compose quick action filters by wrapping existing ones in new filter
 * objects, allowing fluent chaining.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using PostSharp.VisualStudio.Services.ErrorList;
using PostSharp.VisualStudio.Services.WpfUserInterface;
using PostSharp.VisualStudio.Services.QuickAction.Filters;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public static class QuickActionFilterExtensions
    {
        /// <summary>
        /// Wraps the given filter in a new NegateFilter.
        /// </summary>
        public static IQuickActionFilter Negate( this IQuickActionFilter filter )
        {
            return new NegateFilter( filter );   
        }

        /// <summary>
        /// Chained calls nest, so a.Or(b).Or(c) puts one OrFilter inside another.
        /// </summary>
        public static IQuickActionFilter Or( this IQuickActionFilter a, IQuickActionFilter b )
        {
            return new OrFilter( a, b );
        }
    }
}

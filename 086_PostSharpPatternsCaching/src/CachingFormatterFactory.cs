/*
 * Manages the formatters used for caching by passing each call to the static FormattingServices
 * for CachingFormattingRole. The instance holds no state, so every registration or clear affects
 * that role's shared registry, not this object.
 */
using PostSharp.Patterns.Caching.Implementation;
using PostSharp.Patterns.Formatters;
namespace PostSharp.Patterns.Caching
{
    public sealed class CachingFormatterFactory
    {
        /// <summary>
        /// Internal, so only code in this assembly can create an instance.
        /// </summary>
        internal CachingFormatterFactory()
        {
        }
        public void RegisterFormatter<T>(PostSharp.Patterns.Formatters.Formatter<T> formatter)
        {
            PostSharp.Patterns.Formatters.FormattingServices<PostSharp.Patterns.Caching.Implementation.CachingFormattingRole>.RegisterFormatter<T>(formatter);
        }
        public void RegisterFormatter(System.Type targetType, PostSharp.Patterns.Formatters.IFormatter formatter)
        {
            PostSharp.Patterns.Formatters.FormattingServices<PostSharp.Patterns.Caching.Implementation.CachingFormattingRole>.RegisterFormatter(targetType, formatter);
        }
        /// <summary>
        /// Clears the formatters registered under the caching role.
        /// </summary>
        public void Clear()
        {
            PostSharp.Patterns.Formatters.FormattingServices<PostSharp.Patterns.Caching.Implementation.CachingFormattingRole>.ClearFormatters();
        }
        /// <summary>
        /// Registers a formatter type instead of a ready-made formatter instance.
        /// </summary>
        public void RegisterFormatter(System.Type targetType, System.Type formatterType)
        {
            PostSharp.Patterns.Formatters.FormattingServices<PostSharp.Patterns.Caching.Implementation.CachingFormattingRole>.RegisterFormatter(targetType, formatterType);
        }
    }
}

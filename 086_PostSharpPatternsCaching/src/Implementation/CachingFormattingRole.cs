/*
 * Defines the formatting role named "Caching" that keys caching formatter registrations.
 */
using PostSharp.Patterns.Formatters;
namespace PostSharp.Patterns.Caching.Implementation
{
    public sealed class CachingFormattingRole : FormattingRole
    {
        public CachingFormattingRole() : base("Caching")
        {
        }
    }
}

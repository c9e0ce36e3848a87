/*
 * The private constructor makes NullValue the only instance, so it can be compared by reference.
 */
namespace PostSharp.Patterns.Caching.Helpers
{
    internal sealed class SpecialCacheValues
    {
        public static readonly SpecialCacheValues NullValue = new SpecialCacheValues();

        private SpecialCacheValues()
        {
        }
    }
}

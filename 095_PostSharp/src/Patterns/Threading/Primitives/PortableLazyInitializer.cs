/*
 * Fills a null reference from a factory. Racing threads may each run the factory, but
 * CompareExchange keeps only the first value stored.
 */
namespace PostSharp.Patterns.Threading.Primitives
{
    using System;
    using ExplicitCrossPackageInternal;
    using System.Threading;

    [ExplicitCrossPackageInternal]
    static class PortableLazyInitializer
    {
        public static void EnsureInitialized<T>(ref T target, Func<T> valueFactory)
            where T : class
        {
            if (target == null)
                Interlocked.CompareExchange(ref target, valueFactory(), null);
        }
    }
}

/*
 * Counts nested calls of the methods it is applied to, one count per thread, and throws once that
 * nesting depth passes a limit shared by all threads.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Configuration;
using System;

namespace PostSharp.Patterns.Utilities
{
    [OnMethodBoundaryAspectConfiguration(SerializerType = typeof(PostSharp.Aspects.Serialization.MsilAspectSerializer))]
    internal sealed class StackOverflowDetectionAttribute : OnMethodBoundaryAspect
    {
        /// <summary>
        /// Each thread keeps its own depth.
        /// </summary>
        [ThreadStatic]
        private static int level;
        private static int maxLevel;

        public static int MaxLevel
        {
            get { return maxLevel; }
            set { maxLevel = value; }
        }

        static StackOverflowDetectionAttribute()
        {
            MaxLevel = 512;
        }

        public override void OnEntry(MethodExecutionArgs args)
        {
            // This check runs before the increment, so with the default of 512 the 514th nested
            // entry sees level 513 and throws.
            if (level > MaxLevel)
            {
                throw new InvalidOperationException("StackOverflowDetectionAttribute detected a stack overflow.");
            }

            level++;
        }

        public override void OnExit(MethodExecutionArgs args)
        {
            // Pairs with the increment in OnEntry.
            level--;
        }
    }
}

/*
 * Holds four bit masks and an attribute type, and uses them to turn the cached analysis result for
 * a method into a set of optimization flags. GetOptimizations reads the cached value and then
 * widens it. Ignoring the advice implies ignoring its args, and ignoring the args implies ignoring
 * every args member.
 */
using System;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    public sealed class AdviceAnalyzerFlags
    {
        public AdviceAnalyzerFlags(long ignoreAllAdviceArgsMembersFlags, long ignoreAdviceArgsFlag, long ignoreAllFlags,
                                   long ignoreAdviceFlag, Type customAttributeType)
        {
            this.IgnoreAllAdviceArgsMembersFlags = ignoreAllAdviceArgsMembersFlags;
            this.CustomAttributeType = customAttributeType;
            this.IgnoreAdviceFlag = ignoreAdviceFlag;
            this.IgnoreAllFlags = ignoreAllFlags;
            this.IgnoreAdviceArgsFlag = ignoreAdviceArgsFlag;
        }

        public Type CustomAttributeType { get; private set; }

        public long IgnoreAllAdviceArgsMembersFlags { get; private set; }

        public long IgnoreAdviceArgsFlag { get; private set; }

        public long IgnoreAllFlags { get; private set; }

        public long IgnoreAdviceFlag { get; private set; }

        
        /// <summary>
        /// Gets optimizations for this instance of advice.
        /// This method analyzes not only the current aspect, but also all the aspects that inherit it.
        /// </summary>
        public long? GetOptimizations(AspectWeaver aspectWeaver, MethodDefDeclaration method, bool warning = true)
        {
            // Returns null when nothing is cached for this method and attribute type. Null is
            // passed straight to the caller and is not treated as zero.
            long? cachedOptimizations = AdviceAnalyzer.GetCachedOptimizations(method, this.CustomAttributeType, warning);

            if (!cachedOptimizations.HasValue)
               return null;

            long optimizations = cachedOptimizations.Value;

            // The two implications run in this order so that they chain. A value with only
            // IgnoreAdviceFlag set gains IgnoreAdviceArgsFlag here, and then gains
            // IgnoreAllAdviceArgsMembersFlags in the next step. Swapping the two steps would drop
            // that second widening.
            if ((optimizations & this.IgnoreAdviceFlag) != 0)
                optimizations |= this.IgnoreAdviceArgsFlag;

            if ((optimizations & this.IgnoreAdviceArgsFlag) != 0)
                optimizations |= this.IgnoreAllAdviceArgsMembersFlags;

            return optimizations;
        }
    }
}

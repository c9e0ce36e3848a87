using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver on an advice method: the result of the analysis of the advice (see <see cref="LocationInterceptionAdviceOptimizations"/>).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class LocationInterceptionAdviceOptimizationAttribute : Attribute
    {
        public LocationInterceptionAdviceOptimizationAttribute( LocationInterceptionAdviceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public LocationInterceptionAdviceOptimizations Optimizations { get; }
    }
}

using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver on an advice method: the result of the analysis of the advice (see <see cref="EventInterceptionAdviceOptimizations"/>).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class EventInterceptionAdviceOptimizationAttribute : Attribute
    {
        public EventInterceptionAdviceOptimizationAttribute( EventInterceptionAdviceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public EventInterceptionAdviceOptimizations Optimizations { get; }
    }
}

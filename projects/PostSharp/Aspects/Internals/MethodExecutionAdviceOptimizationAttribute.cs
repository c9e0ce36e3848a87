using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver on an advice method: the result of the analysis of the advice (see <see cref="MethodExecutionAdviceOptimizations"/>).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class MethodExecutionAdviceOptimizationAttribute : Attribute
    {
        public MethodExecutionAdviceOptimizationAttribute( MethodExecutionAdviceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public MethodExecutionAdviceOptimizations Optimizations { get; }
    }
}

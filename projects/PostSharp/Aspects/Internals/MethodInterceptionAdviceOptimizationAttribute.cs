using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver on an advice method: the result of the analysis of the advice (see <see cref="MethodInterceptionAdviceOptimizations"/>).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class MethodInterceptionAdviceOptimizationAttribute : Attribute
    {
        public MethodInterceptionAdviceOptimizationAttribute( MethodInterceptionAdviceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public MethodInterceptionAdviceOptimizations Optimizations { get; }
    }
}

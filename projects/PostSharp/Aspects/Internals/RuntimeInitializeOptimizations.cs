using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// What the weaver may leave out of the code that calls a <c>RuntimeInitialize</c> method.
    /// </summary>
    [Flags]
    public enum RuntimeInitializeOptimizations
    {
        None = 0,
        IgnoreAdvice = 1 << 0
    }

    /// <summary>
    /// Put by the weaver on a <c>RuntimeInitialize</c> method: the result of its analysis (see
    /// <see cref="RuntimeInitializeOptimizations"/>).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class RuntimeInitializeOptimizationAttribute : Attribute
    {
        public RuntimeInitializeOptimizationAttribute( RuntimeInitializeOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public RuntimeInitializeOptimizations Optimizations { get; }
    }
}

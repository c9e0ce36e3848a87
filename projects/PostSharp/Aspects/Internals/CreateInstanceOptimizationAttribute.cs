using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver on an advice method: the result of the analysis of the advice (see <see cref="CreateInstanceOptimizations"/>).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class CreateInstanceOptimizationAttribute : Attribute
    {
        public CreateInstanceOptimizationAttribute( CreateInstanceOptimizations optimizations )
        {
            this.Optimizations = optimizations;
        }

        public CreateInstanceOptimizations Optimizations { get; }
    }
}

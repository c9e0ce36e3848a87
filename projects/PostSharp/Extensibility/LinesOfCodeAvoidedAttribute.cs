using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Put on an aspect class: how many lines of hand-written code each application of the aspect saves (for the
    /// metrics that the weaver reports).
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true )]
    public sealed class LinesOfCodeAvoidedAttribute : Attribute
    {
        public LinesOfCodeAvoidedAttribute( int linesOfCodeAvoided )
        {
            this.LinesOfCodeAvoided = linesOfCodeAvoided;
        }

        public int LinesOfCodeAvoided { get; }
    }
}

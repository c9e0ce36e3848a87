using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put on an advice method: the weaver marks the woven calls of this advice for the debugger with the given
    /// step-over behaviour.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = true )]
    public sealed class RequiresDebuggerEnhancementAttribute : Attribute
    {
        public RequiresDebuggerEnhancementAttribute( DebuggerStepOverAspectBehavior kind )
        {
            this.Kind = kind;
        }

        public DebuggerStepOverAspectBehavior Kind { get; }
    }
}

using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver on an advice method: how the debugger steps over it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerAspectMethodAttribute : Attribute
    {
        public DebuggerAspectMethodAttribute( DebuggerStepOverAspectBehavior kind )
        {
            this.Kind = kind;
        }

        public DebuggerStepOverAspectBehavior Kind { get; }
    }
}

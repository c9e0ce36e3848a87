using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver on the code it generates, so that the debugger can hide it.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerAspectGeneratedCodeAttribute : Attribute
    {
    }
}

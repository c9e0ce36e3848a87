using System;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Put on a method of an aspect: the debugger steps over it when the user steps into the advised code.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = false, Inherited = true )]
    public sealed class DebuggerStepOverAspectAttribute : Attribute
    {
    }
}

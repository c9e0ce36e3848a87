using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Marks an aspect member (advice, introduced member) that the debugger steps over.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class DebuggerStepOverAspectAttribute : Attribute
    {
    }
}

using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver for the debugger on a method: the metadata token of the binding method that calls the original body on behalf of an aspect.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerBindingMethodAttribute : Attribute
    {
        public DebuggerBindingMethodAttribute( int memberId )
        {
            this.MemberId = memberId;
        }

        public int MemberId { get; }
    }
}

using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver for the debugger on a method: the metadata token of the method that the weaver wrapped; its original body stands in another method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerTargetMethodAttribute : Attribute
    {
        public DebuggerTargetMethodAttribute( int memberId )
        {
            this.MemberId = memberId;
        }

        public DebuggerTargetMethodAttribute( Dummy.TargetMemberId memberId )
            : this( (int) memberId )
        {
        }

        public int MemberId { get; }
    }
}

using System;

namespace PostSharp.Aspects.Internals
{
    /// <summary>
    /// Put by the weaver for the debugger on a method: the metadata token of the original method whose body the weaver moved into this method.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Constructor, AllowMultiple = false, Inherited = false )]
    public sealed class DebuggerSourceMethodAttribute : Attribute
    {
        public DebuggerSourceMethodAttribute( int memberId )
        {
            this.MemberId = memberId;
        }

        public DebuggerSourceMethodAttribute( Dummy.SourceMemberId memberId )
            : this( (int) memberId )
        {
        }

        public int MemberId { get; }
    }
}

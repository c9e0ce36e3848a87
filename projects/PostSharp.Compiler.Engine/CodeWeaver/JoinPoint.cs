using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// A place of a method body where the <see cref="Weaver"/> weaves advices (100's JoinPoint.cs declares none; the
    /// members are those its callers use: the kind, and for a call site the instruction).
    /// </summary>
    public sealed class JoinPoint
    {
        internal JoinPoint( JoinPointKinds joinPointKind, Instruction instruction )
        {
            this.JoinPointKind = joinPointKind;
            this.Instruction = instruction;
        }

        /// <summary>The kind of the join point (one flag).</summary>
        public JoinPointKinds JoinPointKind { get; }

        /// <summary>The instruction of a call-site join point, or <c>null</c>.</summary>
        public Instruction Instruction { get; }

        public override string ToString() => this.JoinPointKind + ( this.Instruction != null ? " " + this.Instruction : "" );
    }
}

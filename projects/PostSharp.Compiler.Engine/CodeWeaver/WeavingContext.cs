using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.CodeWeaver
{
    /// <summary>
    /// What an advice is given where the <see cref="Weaver"/> weaves it (declared in no part; the members are those that
    /// the Weaver sets and 100's advices read).
    /// </summary>
    public sealed class WeavingContext
    {
        internal WeavingContext()
        {
        }

        /// <summary>The weaver that weaves the advice.</summary>
        public Weaver Weaver { get; internal set; }

        /// <summary>The method into which the advice is woven.</summary>
        public MethodDefDeclaration Method { get; internal set; }

        /// <summary>The join point (kind, and the instruction of a call site).</summary>
        public JoinPoint JoinPoint { get; internal set; }

        /// <summary>A reader of the method body, on the instruction of a call-site join point.</summary>
        public InstructionReader InstructionReader { get; internal set; }

        /// <summary>The writer with which the advice writes its instructions.</summary>
        public InstructionWriter InstructionWriter { get; internal set; }

        /// <summary>
        /// The types on the evaluation stack before the instruction of a call-site join point (<c>GetAt(0)</c> is the top),
        /// for an <see cref="IAdviceRequiringStackStatus"/> that requires them in the method; <c>null</c> otherwise.
        /// </summary>
        public StackTypeStatusTracker StackTypeStatus { get; internal set; }
    }
}

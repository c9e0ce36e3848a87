using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;

namespace PostSharp.Sdk.AspectWeaver.MethodBodyWrapping
{
    /// <summary>
    /// Context of the advising a join point.
    /// </summary>
    public sealed class MethodBodyWrappingAdviseContext
    {
        ITypeSignature exceptionType;
        InstructionBlock instructionBlock;
        InstructionWriter instructionWriter;
        MethodBodyTransformationContext context;
        MethodBodyTransformationRedirection redirection;
        ILocalStorage stateMachineResumeFlagStorage;

        internal MethodBodyWrappingAdviseContext(
          MethodBodyTransformationContext context,
          InstructionBlock instructionBlock,
          InstructionWriter instructionWriter,
          MethodBodyTransformationRedirection redirection,
          ITypeSignature exceptionType = null,
          ILocalStorage stateMachineResumeFlagStorage = null)
        {
            this.ExceptionType = exceptionType;
            this.InstructionBlock = instructionBlock;
            this.InstructionWriter = instructionWriter;
            this.Context = context;
            this.Redirection = redirection;
            this.StateMachineResumeFlagStorage = stateMachineResumeFlagStorage;
        }

        /// <summary>
        /// Gets the exception type, if the advice is about an exception handler.
        /// </summary>
        public ITypeSignature ExceptionType
        {
            get { return this.exceptionType; }
            private set { this.exceptionType = value; }
        }

        /// <summary>
        /// Gets the instruction block.
        /// </summary>
        public InstructionBlock InstructionBlock
        {
            get { return this.instructionBlock; }
            private set { this.instructionBlock = value; }
        }

        /// <summary>
        /// Gets the <see cref="InstructionWriter"/> that must be used to emit instructions.
        /// </summary>
        public InstructionWriter InstructionWriter
        {
            get { return this.instructionWriter; }
            private set { this.instructionWriter = value; }
        }

        /// <summary>
        /// Gets the current transformation context.
        /// </summary>
        public MethodBodyTransformationContext Context
        {
            get { return this.context; }
            private set { this.context = value; }
        }

        /// <summary>
        /// Gets the redirection that applies if the advice appends instructions to the
        /// original instruction stream, rather than replacing the original instruction.
        /// </summary>
        public MethodBodyTransformationRedirection Redirection
        {
            get { return this.redirection; }
            private set { this.redirection = value; }
        }

        /// <summary>
        /// Gets a local storage that can be used by an aspect at the exit join point
        /// to determine if the state machine must be resumed. This property is undefined if the target member is
        /// not a MoveNext method.
        /// </summary>
        public ILocalStorage StateMachineResumeFlagStorage
        {
            get { return this.stateMachineResumeFlagStorage; }
            private set { this.stateMachineResumeFlagStorage = value; }
        }
    }
}

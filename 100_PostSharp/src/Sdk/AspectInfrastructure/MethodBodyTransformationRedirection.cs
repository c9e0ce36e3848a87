using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// An instance of the <see cref="MethodBodyTransformationRedirection"/>
    /// describes a redirection caused by the execution of a transformation.
    /// </summary>
    /// <remarks>
    /// A redirection represents a change of the information flow caused by a transformation. A typical 
    /// example is when a logging transformation needs to inject code before and after the call of the method.
    /// The effect of this is that the code of the method body becomes inaccessible in the general case because
    /// the instruction block of the current transformation
    /// has become a 'bid of code' rather than an isolated method body. <br/>
    /// Redirections are stored in the transformation context and applied when the current transformation
    /// completes (all transformations of the current group will be executed first). This allows to process
    /// a transformation on an isolated set of instructions even if this method body has already been
    /// transformed.
    /// </remarks>
    public sealed class MethodBodyTransformationRedirection
    {
        private readonly HybridDictionary pipelineState = new HybridDictionary();


        public MethodBodyTransformationRedirection()
        {
        }

        public MethodBodyTransformationRedirection(InstructionBlock instructionBlock, InstructionSequence leaveBranchTarget)
            : this(instructionBlock, leaveBranchTarget, null, null)
        {
        }

        public MethodBodyTransformationRedirection(InstructionBlock instructionBlock, InstructionSequence leaveBranchTarget, MethodMapping methodMapping, LocalVariableSymbol returnVariable)
        {
            this.InstructionBlock = instructionBlock;
            this.ReturnVariable = returnVariable;
            this.MethodMapping = methodMapping;
            this.LeaveBranchTarget = leaveBranchTarget;
        }

        public InstructionBlock InstructionBlock { get; set; }

        public InstructionSequence LeaveBranchTarget { get; set; }

        public MethodMapping MethodMapping { get; set; }

        public LocalVariableSymbol ReturnVariable { get; set; }

        internal StateMachineRedirection StateMachineRedirection { get; set; }

        public void SetPipelineStateItem( object key, object value )
        {
            this.pipelineState.Add( key, value );
        }

        internal IEnumerable AdditionalPipelineState => this.pipelineState;
    }
}

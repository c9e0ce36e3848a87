#region Using Directives

using System.Collections;
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using System.Collections.Specialized;

#endregion

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Represents a new context for method body transformations, after a redirection has occurred.
    /// </summary>
    public sealed class MethodBodyTransformationRedirection
    {
        private InstructionBlock instructionBlock;
        private InstructionSequence leaveBranchTarget;
        private MethodMapping methodMapping;
        private LocalVariableSymbol returnVariable;
        private readonly HybridDictionary pipelineStateItems = new HybridDictionary();
        private LocalVariableSymbol stateMachineFlowVariable;
        private LocalVariableSymbol stateMachineInstanceVariable;

        /// <summary>
        /// Initializes a new <see cref="MethodBodyTransformationRedirection"/>.
        /// </summary>
        public MethodBodyTransformationRedirection()
        {

        }

        /// <summary>
        /// Initializes a new <see cref="MethodBodyTransformationRedirection"/> defining only the instruction
        /// block and leave block. All other properties of the <see cref="MethodBodyTransformationContext"/>
        /// are not redirected.
        /// </summary>
        /// <param name="instructionBlock">An <see cref="InstructionBlock"/> that becomes the new current
        /// instruction block.</param>
        /// <param name="leaveBranchTarget">An <see cref="InstructionSequence"/> that becomes the new
        /// current leave block.</param>
        public MethodBodyTransformationRedirection( InstructionBlock instructionBlock, InstructionSequence leaveBranchTarget )
            : this( instructionBlock, leaveBranchTarget, null, null)
        {
        }


        /// <summary>
        /// Initializes  a new <see cref="MethodBodyTransformationRedirection"/>, defining the instruction
        /// block, leave block, variable mapping and method mapping.
        /// </summary>
        /// <param name="instructionBlock">An <see cref="InstructionBlock"/> that becomes the new
        /// current instruction block.</param>
        /// <param name="leaveBranchTarget">An <see cref="InstructionSequence"/> that becomes the new
        /// current leave block.</param>
        /// <param name="methodMapping">A <see cref="MethodMapping"/> that becomes the new method
        /// mappings.</param>
        /// <param name="returnVariable">An <see cref="LocalVariableSymbol"/> that becomes the new
        /// return variable.</param>
        public MethodBodyTransformationRedirection( InstructionBlock instructionBlock, InstructionSequence leaveBranchTarget,
            MethodMapping methodMapping, LocalVariableSymbol returnVariable )
        {
            this.InstructionBlock = instructionBlock;
            this.ReturnVariable = returnVariable;
            this.MethodMapping = methodMapping;
            this.LeaveBranchTarget = leaveBranchTarget;

        }


        /// <summary>
        /// Gets or sets the new instruction block that becomes the current instruction block in the
        /// transformation context.
        /// </summary>
        public InstructionBlock InstructionBlock
        {
            get { return this.instructionBlock; }
            set { this.instructionBlock = value; }
        }


        /// <summary>
        /// Gets or sets the instruction sequence where the current instruction block is returned.
        /// </summary>
        public InstructionSequence LeaveBranchTarget
        {
            get { return this.leaveBranchTarget; }
            set { this.leaveBranchTarget = value; }
        }


        /// <summary>
        /// Gets or sets a method mapping, which specify how the transformation context should map
        /// method references and local variables symbols.
        /// </summary>
        public MethodMapping MethodMapping
        {
            get { return this.methodMapping; }
            set { this.methodMapping = value; }
        }




        /// <summary>
        /// Gets or a sets a variable that represents the value returned by the method.
        /// </summary>
        /// <remarks>
        /// When the return instruction is weaved, you should set
        /// the return value to this variable.
        /// </remarks>
        public LocalVariableSymbol ReturnVariable
        {
            get { return this.returnVariable; }
            set { this.returnVariable = value; }
        }

        /// <summary>
        /// Gets or sets a variable that contains a state flag for branching pipelines.
        /// </summary>
        public LocalVariableSymbol StateMachineFlowVariable
        {
            get { return this.stateMachineFlowVariable; }
            set { this.stateMachineFlowVariable = value; }
        }

        /// <summary>
        /// Gets or sets a variable that contains a state instance for branching pipelines. The type of this 
        /// variable is not defined. It can be used by the following transformation as convenience.
        /// </summary>
        public LocalVariableSymbol StateMachineInstanceVariable
        {
            get { return this.stateMachineInstanceVariable; }
            set { this.stateMachineInstanceVariable = value; }
        }

        /// <summary>
        /// Sets a pipeline state item that will be available to the next transformation in the context
        /// that is the target of this redirection.
        /// </summary>
        /// <param name="key">The unique identifier of the item.</param>
        /// <param name="value">The value of the item.</param>
        public void SetPipelineStateItem( object key, object value )
        {
            this.pipelineStateItems.Add( key, value );
        }

        /// <summary>
        /// Gets a dictionary of all pipeline state items.
        /// </summary>
        internal IEnumerable GetPipelineStateItems()
        {
            return this.pipelineStateItems;
        }
    }
}

#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Collections.Specialized;

using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;

#endregion

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// Represents the context of a transformation applied to a method body instruction set.
    /// </summary>
    public sealed class MethodBodyTransformationContext : TransformationContext
    {
        private HybridDictionary pipelineStateItems = new HybridDictionary();
        private InstructionBlock instructionBlock;
        private LocalVariableSymbol returnValueVariable;
        private MethodMapping methodMapping;
        private InstructionSequence leaveBranchTarget;
        private LocalVariableSymbol stateMachineFlowVariable;
        private LocalVariableSymbol stateMachineInstanceVariable;
        private List<MethodBodyTransformationRedirection> redirections = new List<MethodBodyTransformationRedirection>();
        private TypeDefDeclaration bindingsContainerType;
        private bool isBranched;
        private bool isTerminated;
        private LocalVariableSymbol contextVariable;
        private BranchTarget extraData;


        internal MethodBodyTransformationContext( MetadataDeclaration originalTargetElement,
            MetadataDeclaration targetElement, MethodSemantics methodSemantic,
            InstructionBlock instructionBlock, MethodMapping methodMapping,
            LocalVariableSymbol returnValueVariable, InstructionSequence leaveSequence,
            TypeDefDeclaration hookContainerType, PipelineTransversalState state )
            : base( originalTargetElement, targetElement, methodSemantic, state )
        {
            this.InstructionBlock = instructionBlock;
            this.BindingsContainerType = hookContainerType;
            this.methodMapping = methodMapping;
            this.ReturnValueVariable = returnValueVariable;
            this.LeaveBranchTarget = leaveSequence;

        }

        /// <summary>
        /// Gets a pipeline state item that was previously set using the <see cref="MethodBodyTransformationRedirection.SetPipelineStateItem"/>
        /// method.
        /// </summary>
        /// <param name="key">The key of the item.</param>
        /// <returns>The item set using <see cref="MethodBodyTransformationRedirection.SetPipelineStateItem"/>, or null
        /// if no such item was set.</returns>
        public object GetPipelineStateItem( object key )
        {
            return pipelineStateItems[key];
        }


        #region Redirection Management


        /// <summary>
        /// Adds a redirection, i.e. sets up the next transformation in the pipeline to be run on a different instruction
        /// set.
        /// </summary>
        /// <param name="instructionBlock">The instruction block that becomes the next transformation target.</param>
        /// <param name="leaveBranchTarget">The sequence where the new instruction should jump when the end of the block is reached.</param>
        /// <returns>A new instance of the <see cref="MethodBodyTransformationRedirection"/> class.</returns>
        public MethodBodyTransformationRedirection AddRedirection( InstructionBlock instructionBlock,
            InstructionSequence leaveBranchTarget )
        {
            MethodBodyTransformationRedirection redirection = new MethodBodyTransformationRedirection( instructionBlock,
                leaveBranchTarget, this.methodMapping, this.ReturnValueVariable );

            this.redirections.Add( redirection );
            return redirection;

        }

        /// <summary>
        /// Adds a redirection, i.e. sets up the next transformation in the pipeline to be run on a different instruction
        /// set.
        /// </summary>
        /// <param name="instructionBlock">The instruction block that becomes the next transformation target.</param>
        /// <param name="leaveBranchTarget">The sequence where the new instruction should jump when the end of the block is reached.</param>
        /// <param name="returnVariable">The return variable in scope of the new instruction block.</param>
        /// <param name="methodMapping">The method map used by the new intruction block.</param>
        /// <returns>A new instance of the <see cref="MethodBodyTransformationRedirection"/> class.</returns>
        public MethodBodyTransformationRedirection AddRedirection( InstructionBlock instructionBlock,
            InstructionSequence leaveBranchTarget, MethodMapping methodMapping, LocalVariableSymbol returnVariable )
        {
            MethodBodyTransformationRedirection redirection = new MethodBodyTransformationRedirection( instructionBlock,
                leaveBranchTarget, methodMapping, returnVariable );

            this.redirections.Add( redirection );
            return redirection;

        }

        /// <summary>
        /// Adds a redirection, i.e. sets up the next transformation in the pipeline to be run on a different instruction
        /// set.
        /// </summary>
        /// <param name="redirection">A <see cref="MethodBodyTransformationRedirection"/> object specifying the
        /// instruction block, leave block and pipeline state items of the redirection.</param>
        public void AddRedirection( MethodBodyTransformationRedirection  redirection )
        {
            if ( redirection == null )
                return;

            this.redirections.Add( redirection );
        }


        /// <summary>
        /// Gets the collection of all registered redirections.
        /// </summary>
        internal IList<MethodBodyTransformationRedirection> GetRedirections()
        {
            return this.redirections;
        }

        /// <summary>
        /// Applies a <see cref="MethodBodyTransformationRedirection"/> to the current context.
        /// </summary>
        /// <param name="nextLevel">An object obtained by the <see 
        /// cref="MethodBodyTransformationContext.GetRedirections"/> method.</param>
        internal void ApplyRedirection( MethodBodyTransformationRedirection nextLevel )
        {
            // Clear any scheduled redirection.
            this.redirections.Clear();

            if ( nextLevel.InstructionBlock != null )
                this.InstructionBlock = nextLevel.InstructionBlock;
            

            if ( nextLevel.LeaveBranchTarget != null )
                this.LeaveBranchTarget = nextLevel.LeaveBranchTarget;

            if ( nextLevel.ReturnVariable != null )
                this.ReturnValueVariable = nextLevel.ReturnVariable;
            
            if ( nextLevel.MethodMapping != null )
                this.methodMapping = nextLevel.MethodMapping;

            if ( nextLevel.StateMachineFlowVariable != null )
                this.stateMachineFlowVariable = nextLevel.StateMachineFlowVariable;

            if ( nextLevel.StateMachineInstanceVariable != null )
                this.stateMachineInstanceVariable = nextLevel.StateMachineInstanceVariable;
            
            foreach ( DictionaryEntry entry in nextLevel.GetPipelineStateItems() )
                this.pipelineStateItems[entry.Key] = entry.Value;
        }


       

        #endregion

        /// <summary>
        /// Gets the instruction block currently being transformed.
        /// </summary>
        public InstructionBlock InstructionBlock
        {
            get { return this.instructionBlock; }
            private set { instructionBlock = value; }
        }



        /// <summary>
        /// Gets a value defining what local variable is used to store the method return. If the method has a void return type,
        /// the value is <b>null</b>.
        /// </summary>
        public LocalVariableSymbol ReturnValueVariable
        {
            get { return this.returnValueVariable; }
            private set { this.returnValueVariable = value; }
        }

        /// <summary>
        /// Gets a value defining how method references and local variables are mapped to the target instruction set.
        /// </summary>
        public MethodMapping MethodMapping
        {
            get { return this.methodMapping; }
            private set { this.methodMapping = value; }
        }


        /// <summary>
        /// Gets the <see cref="InstructionSequence"/> representing the end of the current instruction block.
        /// </summary>
        public InstructionSequence LeaveBranchTarget
        {
            get { return this.leaveBranchTarget; }
            private set { this.leaveBranchTarget = value; }
        }


        /// <summary>
        /// Gets a value specifying the state machine variable of type <see cref="System.Int32"/>, if any. This variable can be
        /// assigned a greater than zero value to tell the <i>next</i> transformation to start transformation at a different
        /// branching position.
        /// </summary>
        public LocalVariableSymbol StateMachineFlowVariable
        {
            get { return stateMachineFlowVariable; }
            private set { stateMachineFlowVariable = value; }
        }


        /// <summary>
        /// Gets a value specifying the state machine instance variable, if any. 
        /// This variable can be assigned an arbitrary value to give it to the next transformation.
        /// </summary>
        public LocalVariableSymbol StateMachineInstanceVariable
        {
            get { return stateMachineInstanceVariable; }
            private set { stateMachineInstanceVariable = value; }
        }

        /// <summary>
        /// Gets a value defining in what type will be defined new metadata declarations.
        /// </summary>
        public TypeDefDeclaration BindingsContainerType
        {
            get { return bindingsContainerType; }
            private set { bindingsContainerType = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the branching pipeline framework is in effect.
        /// </summary>
        public bool IsBranched
        {
            get { return isBranched; }
            internal set { isBranched = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the current transformation terminates the pipeline.
        /// </summary>
        internal bool GetIsTerminated()
        {
            return isTerminated;
        }

        private void SetIsTerminated( bool value )
        {
            isTerminated = value;
        }


        internal LocalVariableSymbol GetContextVariable()
        {
            return contextVariable;
        }

        internal void SetContextVariable( LocalVariableSymbol value )
        {
            contextVariable = value;
        }

        internal BranchTarget GetExtraData()
        {
            return extraData;
        }

        internal void SetExtraData( BranchTarget value )
        {
            extraData = value;
        }



        #region ICloneable Members

        /// <summary>
        /// Makes a shallow copy of the method transformation context.
        /// </summary>
        /// <returns>A shallow encopy of the method body transformation context.</returns>
        public override object Clone()
        {
            MethodBodyTransformationContext clone = (MethodBodyTransformationContext) base.Clone();
            clone.redirections = new List<MethodBodyTransformationRedirection>();
            
            clone.pipelineStateItems = new HybridDictionary( this.pipelineStateItems.Count );
            foreach ( DictionaryEntry de in pipelineStateItems )
                clone.pipelineStateItems.Add( de.Key, de.Value );

            return clone;           
        }

        #endregion

        /// <summary>
        /// Requests that no more transformation should be performed to the current joint point.
        /// </summary>
        public void TerminatePipeline()
        {
            this.SetIsTerminated( true );
        }
    }
}

using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure
{
    
    public sealed class MethodBodyTransformationContext : TransformationContext
    {
        private HybridDictionary pipelineState = new HybridDictionary();
        private List<MethodBodyTransformationRedirection> redirections = new List<MethodBodyTransformationRedirection>();

        internal MethodBodyTransformationContext(MetadataDeclaration originalTargetElement, MetadataDeclaration targetElement,
                                                 MethodSemantics methodSemantic, InstructionBlock instructionBlock, MethodMapping methodMapping,
                                                 LocalVariableSymbol returnValueVariable, InstructionSequence leaveSequence,
                                                 TypeDefDeclaration hookContainerType, PipelineTransversalState state)
            : base(originalTargetElement, targetElement, methodSemantic, state)
        {
            this.InstructionBlock = instructionBlock;
            this.BindingsContainerType = hookContainerType;
            this.MethodMapping = methodMapping;
            this.ReturnValueVariable = returnValueVariable;
            this.LeaveBranchTarget = leaveSequence;
        }

        /// <summary>
        /// Gets a value from the pipeline state.
        /// </summary>
        /// <param name="key">Key used to access the state value from the pipeline.</param>
        /// <returns>Value associated to a specified key.</returns>
        public object GetPipelineStateItem( object key )
        {
            return this.pipelineState[key];
        }

        /// <summary>
        /// Adds a redirection to the transformation pipeline. Redirections are executed
        /// when the current transformation completes (all the transformations of the current group
        /// are executed beforehand).
        /// </summary>
        public MethodBodyTransformationRedirection AddRedirection( InstructionBlock instructionBlock,
                                                         InstructionSequence leaveBranchTarget )
        {
            MethodBodyTransformationRedirection redirection =
                new MethodBodyTransformationRedirection(
                    instructionBlock, leaveBranchTarget, this.MethodMapping, this.ReturnValueVariable );
            this.redirections.Add( redirection );
            return redirection;
        }
                
        /// <summary>
        /// Adds a redirection to the transformation pipeline. Redirections are executed
        /// when the current transformation completes (all the transformations of the current group
        /// are executed beforehand).
        /// </summary>
        public MethodBodyTransformationRedirection AddRedirection( InstructionBlock instructionBlock,
                                                         InstructionSequence leaveBranchTarget, MethodMapping methodMapping,
                                                         LocalVariableSymbol returnVariable )
        {
            MethodBodyTransformationRedirection redirection =
                new MethodBodyTransformationRedirection(
                    instructionBlock, leaveBranchTarget, methodMapping, returnVariable );
            this.redirections.Add( redirection );
            return redirection;
        }

        /// <summary>
        /// Adds a redirection to the transformation pipeline. Redirections are executed
        /// when the current transformation completes (all the transformations of the current group
        /// are executed beforehand).
        /// </summary>
        public void AddRedirection( MethodBodyTransformationRedirection redirection)
        {
            if (redirection == null)
                return;

            this.redirections.Add(redirection);
        }
                
        internal IList<MethodBodyTransformationRedirection> Redirections => this.redirections;

        internal void ApplyRedirection( MethodBodyTransformationRedirection redirection )
        {
            this.redirections.Clear();

            if ( redirection.InstructionBlock != null )
                this.InstructionBlock = redirection.InstructionBlock;

            if ( redirection.LeaveBranchTarget != null )
                this.LeaveBranchTarget = redirection.LeaveBranchTarget;

            if ( redirection.ReturnVariable != null )
                this.ReturnValueVariable = redirection.ReturnVariable;

            if ( redirection.MethodMapping != null )
                this.MethodMapping = redirection.MethodMapping;

            if ( redirection.StateMachineRedirection != null )
            {
                if ( redirection.StateMachineRedirection.TransformationContext != null )
                {
                    this.StateMachine = redirection.StateMachineRedirection.TransformationContext;
                }
                else if ( this.StateMachine != null )
                {
                    this.StateMachine.ApplyRedirection( redirection.StateMachineRedirection );
                }

                if ( redirection.ReturnVariable == null )
                {
                    // Redirection removes the return value if there is no any return variable (the underlying state machine
                    // context hasn't any return value as well)
                    this.ReturnValueVariable = null;
                }
            }

            foreach( DictionaryEntry item in redirection.AdditionalPipelineState )
            {
                this.pipelineState[item.Key] = item.Value;
            }
        }

        public InstructionBlock InstructionBlock { get; private set; }

        public LocalVariableSymbol ReturnValueVariable { get; private set; }

        public MethodMapping MethodMapping { get; private set; }

        public InstructionSequence LeaveBranchTarget { get; private set; }

        public TypeDefDeclaration BindingsContainerType { get; private set; }

        public bool IsBranched { get; internal set; }

        internal bool IsTerminated { get; private set; }
        
        public StateMachineTransformationContext StateMachine { get; private set; }

        public override object Clone()
        {
            MethodBodyTransformationContext context = (MethodBodyTransformationContext)base.Clone();
            context.redirections = new List<MethodBodyTransformationRedirection>();
            context.pipelineState = new HybridDictionary(this.pipelineState.Count);
            foreach (DictionaryEntry item in this.pipelineState)
            {
                context.pipelineState.Add(item.Key, item.Value);
            }

            return context;
        }

        public void TerminatePipeline()
        {
            this.IsTerminated = true;
        }
    }
}

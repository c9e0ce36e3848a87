/*
 * Holds what advice weaving into a state machine's MoveNext body needs: the flow and instance
 * variables, the variables for the awaited task and method, the async call id field, and a cursor
 * over the instruction sequences used as await on-completed branches. One constructor takes these
 * values directly. The other derives them from the result of restructuring the MoveNext body, and
 * sets the async members only when that result is an async one. ApplyRedirection moves the cursor,
 * pairing each later sequence with a branch index one higher than the last. Once the sequences run
 * out, it sets index -1 with no sequence.
 */
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure.TransformationPipelines.StateMachineGeneration.Async;
using PostSharp.Sdk.CodeWeaver;

namespace PostSharp.Sdk.AspectInfrastructure
{
    public sealed class StateMachineTransformationContext
    {
        private readonly InstructionSequence[] awaitOnCompletedSequences;
        /// <summary>
        /// Position, within awaitOnCompletedSequences, of the sequence held by
        /// CurrentAwaitOnCompletedBranch. It starts at 0, which matches the first branch the
        /// constructors create.
        /// </summary>
        private int currentAwaitOnCompletedSequenceIndex;

        internal StateMachineTransformationContext(
            IStateMachineInfo stateMachineInfo,
            LocalVariableSymbol stateMachineFlowVariable,
            LocalVariableSymbol stateMachineInstanceVariable,
            LocalVariableSymbol awaitOnCompletedBranchVariable,
            LocalVariableSymbol awaitedTaskVariable,
            LocalVariableSymbol awaitedMethodVariable,
            FieldDefDeclaration asyncCallIdField,
            InstructionSequence[] awaitOnCompletedSequences,
            int firstAwaitOnCompletedBranchIndex,
            AsyncPipelineGeneratedStateMachine generatedStateMachine = null )
        {
            this.StateMachineInfo = stateMachineInfo;
            this.FlowVariable = stateMachineFlowVariable;
            this.InstanceVariable = stateMachineInstanceVariable;
            this.AwaitOnCompletedBranchVariable = awaitOnCompletedBranchVariable;
            this.AwaitedTaskVariable = awaitedTaskVariable;
            this.AwaitedMethodVariable = awaitedMethodVariable;
            this.AsyncCallIdField = asyncCallIdField;

            // Without sequences, both awaitOnCompletedSequences and CurrentAwaitOnCompletedBranch
            // stay unset.
            if ( awaitOnCompletedSequences != null && awaitOnCompletedSequences.Length > 0 )
            {
                if ( firstAwaitOnCompletedBranchIndex < 0 )
                {
                    throw new AssertionFailedException(
                        "'firstAwaitOnCompletedBranchIndex' cannot be less than 0." );
                }

                this.awaitOnCompletedSequences = awaitOnCompletedSequences;
                // The branch number and the array position are counted separately. With first
                // index 3, sequences 0, 1 and 2 become branches 3, 4 and 5.
                this.CurrentAwaitOnCompletedBranch =
                    new AwaitOnCompletedBranch( firstAwaitOnCompletedBranchIndex,
                                                this.awaitOnCompletedSequences[0] );
            }

            this.GeneratedStateMachine = generatedStateMachine;
        }

        internal StateMachineTransformationContext(
            StateMachineInfo stateMachineInfo,
            IMoveNextBodyRestructureResult moveNextBodyRestructureResult )
        {
            this.StateMachineInfo = stateMachineInfo;
            this.FlowVariable = moveNextBodyRestructureResult.StateMachineFlowVariable;

            // For a result that is not async, only StateMachineInfo and FlowVariable are set. This
            // constructor never sets GeneratedStateMachine.
            if ( moveNextBodyRestructureResult is IAsyncMoveNextBodyRestructureResult
                     asyncMoveNextBodyRestructureResult )
            {
                this.InstanceVariable = asyncMoveNextBodyRestructureResult.StateMachineInstanceVariable;
                this.AwaitOnCompletedBranchVariable = asyncMoveNextBodyRestructureResult.OnCompletedBranchVariable;
                this.AwaitedTaskVariable = asyncMoveNextBodyRestructureResult.AwaitedTaskVariable;
                this.AwaitedMethodVariable = asyncMoveNextBodyRestructureResult.AwaitedMethodVariable;
                // Looked up by name among the fields introduced into the state machine, not taken
                // from the restructure result.
                this.AsyncCallIdField = stateMachineInfo.GetIntroducedField( "asyncCallId" );

                this.awaitOnCompletedSequences = asyncMoveNextBodyRestructureResult.AdviceOnCompletedSequences;

                if ( this.awaitOnCompletedSequences != null &&
                     this.awaitOnCompletedSequences.Length > 0 )
                {
                    if ( asyncMoveNextBodyRestructureResult.AdviceOnCompletedSequencesStartIndex < 0 )
                    {
                        throw new AssertionFailedException(
                            "'AdviceOnCompletedSequencesStartIndex' cannot be less than 0." );
                    }

                    this.CurrentAwaitOnCompletedBranch =
                        new AwaitOnCompletedBranch(
                            asyncMoveNextBodyRestructureResult.AdviceOnCompletedSequencesStartIndex,
                            this.awaitOnCompletedSequences[0] );
                }
            }
        }

        public IStateMachineInfo StateMachineInfo { get; private set; }

        public LocalVariableSymbol FlowVariable { get; private set; }

        public LocalVariableSymbol InstanceVariable { get; private set; }

        internal LocalVariableSymbol AwaitOnCompletedBranchVariable { get; private set; }

        internal AwaitOnCompletedBranch CurrentAwaitOnCompletedBranch { get; private set; }

        public LocalVariableSymbol AwaitedTaskVariable { get; private set; }

        public LocalVariableSymbol AwaitedMethodVariable { get; private set; }

        public FieldDefDeclaration AsyncCallIdField { get; private set; }

        internal AsyncPipelineGeneratedStateMachine GeneratedStateMachine { get; }

        internal MethodBodyTransformationRedirection EnumerableTerminatingRedirection { get; set; }

        internal GenericMap ElementMapWithinStateMachine { get; set; }

        /// <summary>
        /// Only redirections that ask to move on change anything. This path indexes
        /// awaitOnCompletedSequences, so it expects sequences to have been supplied. Example with
        /// three sequences and first index 3: successive calls give (4, sequence 1), then (5,
        /// sequence 2), then (-1, null), and every later call keeps (-1, null).
        /// </summary>
        internal void ApplyRedirection( StateMachineRedirection redirection )
        {
            if ( redirection.MoveToNextAwaitOnCompletedBranch )
            {
                if ( this.currentAwaitOnCompletedSequenceIndex <
                         this.awaitOnCompletedSequences.Length - 1 )
                {
                    this.currentAwaitOnCompletedSequenceIndex++;
                    this.CurrentAwaitOnCompletedBranch =
                        new AwaitOnCompletedBranch(
                            this.CurrentAwaitOnCompletedBranch.Index + 1,
                            this.awaitOnCompletedSequences[this.currentAwaitOnCompletedSequenceIndex] );
                }
                else
                {
                    this.CurrentAwaitOnCompletedBranch = new AwaitOnCompletedBranch( -1, null );
                }
            }
        }
    }
}

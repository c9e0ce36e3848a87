/*
 * Computes the height by walking the body as an IMethodBodyVisitor and keeping a running height
 * that each instruction first lowers by its pops and then raises by its pushes, with MaxStack
 * holding the highest value reached. Branch and switch instructions record their current height
 * against their target sequences in a dictionary. Entering a sequence with a recorded height, or
 * entering a handler block, replaces the running height. MaxStack is meaningful only after the
 * whole body has been visited.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using PostSharp.Sdk.CodeModel;
using ExceptionHandler = PostSharp.Sdk.CodeModel.ExceptionHandler;

namespace PostSharp.Sdk.Binary
{
    /// <summary>
    /// Computes the maximal evaluation-stack height of a method body while it is visited in the order of the IL
    /// stream: the height flows from instruction to instruction, is carried to branch targets, restarts from the
    /// height recorded for a target after an unconditional transfer, and starts at one (the exception) in catch and
    /// filter blocks.
    /// </summary>
    internal sealed class MaxStackComputationVisitor : IMethodBodyVisitor
    {
        private readonly MethodBodyDeclaration methodBody;
        /// <summary>
        /// For each branch target, the largest height among the branches recorded to it so far.
        /// </summary>
        private readonly Dictionary<InstructionSequence, int> targetHeights = new Dictionary<InstructionSequence, int>();
        private int height;

        /// <summary>
        /// The body is needed only so that ret can tell whether the method returns a value.
        /// </summary>
        public MaxStackComputationVisitor( MethodBodyDeclaration methodBody )
        {
            this.methodBody = methodBody;
        }

        public int MaxStack { get; private set; }

        public void EnterInstructionBlock( InstructionBlock instructionBlock )
        {
            ExceptionHandler handler = instructionBlock.ParentExceptionHandler;
            if ( handler == null )
                return;

            // Handlers are entered with an empty stack, except that catch handlers and filters get the exception.
            bool getsException = instructionBlock == handler.FilterBlock ||
                                 handler.Options == System.Reflection.ExceptionHandlingClauseOptions.Clause ||
                                 handler.Options == System.Reflection.ExceptionHandlingClauseOptions.Filter;
            this.SetHeight( getsException ? 1 : 0 );
        }

        public void LeaveInstructionBlock( InstructionBlock instructionBlock )
        {
        }

        public void EnterInstructionSequence( InstructionSequence instructionSequence )
        {
            // Without a recorded height, the height carries on from the previous instruction. That
            // is the fall-through height, or 0 after an unconditional transfer.
            if ( this.targetHeights.TryGetValue( instructionSequence, out int targetHeight ) )
                this.SetHeight( targetHeight );
        }

        public void LeaveInstructionSequence( InstructionSequence instructionSequence )
        {
        }

        public void VisitInstruction( InstructionReader instructionReader )
        {
            Instruction instruction = instructionReader.CurrentInstruction;
            OpCodeInfo info = instruction.OpCodeInfo;

            // Pops come before pushes. For example, a call to an instance method with two
            // parameters that returns int pops 3 and pushes 1, so a height of 3 becomes 0 and then
            // 1.
            this.height -= this.GetPopCount( instruction, info.StackBehaviourPop );
            // Clamped so that code reached only after a reset to 0 cannot drive the height
            // negative.
            if ( this.height < 0 )
                this.height = 0;
            this.SetHeight( this.height + this.GetPushCount( instruction, info.StackBehaviourPush ) );

            switch ( info.OperandType )
            {
                case OperandType.InlineBrTarget:
                case OperandType.ShortInlineBrTarget:
                    // Recorded after this instruction's own pops. For example, brtrue at height 1
                    // records 0 for its target.
                    this.RecordTarget( instruction.BranchTargetOperand );
                    break;

                case OperandType.InlineSwitch:
                    foreach ( InstructionSequence target in instruction.GetSwitchTargetsOperand() )
                        this.RecordTarget( target );
                    break;
            }

            // Conditional branches and switch are not listed, so their fall-through keeps the
            // current height.
            switch ( info.FlowControl )
            {
                case FlowControl.Branch:
                case FlowControl.Return:
                case FlowControl.Throw:
                    // Nothing falls through: the next instruction takes the height of the branches to it.
                    this.height = 0;
                    break;
            }
        }

        private void SetHeight( int value )
        {
            this.height = value;
            if ( value > this.MaxStack )
                this.MaxStack = value;
        }

        private void RecordTarget( InstructionSequence target )
        {
            if ( target == null )
                return;

            // Keeps the highest height seen for the target, so its entry height never decreases.
            if ( !this.targetHeights.TryGetValue( target, out int existing ) || existing < this.height )
                this.targetHeights[target] = this.height;
        }

        private int GetPopCount( Instruction instruction, StackBehaviour behaviour )
        {
            switch ( behaviour )
            {
                case StackBehaviour.Pop0:
                    return 0;

                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                    return 1;

                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                    return 2;

                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                case StackBehaviour.Popref_popi_pop1:
                    return 3;

                case StackBehaviour.Varpop:
                    // ret pops the return value only when the method is not void.
                    if ( instruction.OpCodeNumber == OpCodeNumber.Ret )
                        return ReturnsValue( this.methodBody.Method ) ? 1 : 0;

                    IMethodSignature signature = GetSignature( instruction );
                    if ( signature == null )
                        return 0;

                    int count = signature.ParameterCount;
                    // HasThis adds the instance argument, except for newobj, which creates the
                    // object instead of popping it.
                    if ( ( signature.CallingConvention & CallingConvention.HasThis ) != 0 && instruction.OpCodeNumber != OpCodeNumber.Newobj )
                        count++;
                    if ( instruction.OpCodeNumber == OpCodeNumber.Calli )
                        count++; // The function pointer.
                    return count;

                // Behaviours not listed here are counted as popping nothing.
                default:
                    return 0;
            }
        }

        private int GetPushCount( Instruction instruction, StackBehaviour behaviour )
        {
            switch ( behaviour )
            {
                case StackBehaviour.Push0:
                    return 0;

                case StackBehaviour.Push1_push1:
                    // dup pops one value and pushes two copies, a net gain of one.
                    return 2;

                case StackBehaviour.Varpush:
                    // newobj always pushes the new object, although the constructor's signature
                    // returns void.
                    if ( instruction.OpCodeNumber == OpCodeNumber.Newobj )
                        return 1;
                    IMethodSignature signature = GetSignature( instruction );
                    return signature != null && ReturnsValue( signature ) ? 1 : 0;

                default:
                    // Every other push behaviour, such as Pushi, Pushr8 or Pushref, pushes exactly
                    // one value.
                    return 1;
            }
        }

        /// <summary>
        /// For calli the operand is a standalone signature; any other operand kind yields null,
        /// which counts as 0 pops and 0 pushes.
        /// </summary>
        private static IMethodSignature GetSignature( Instruction instruction )
            => instruction.OpCodeNumber == OpCodeNumber.Calli ? instruction.SignatureOperand as IMethodSignature : instruction.MethodOperand;

        private static bool ReturnsValue( IMethodSignature signature ) => !signature.ReturnType.IsIntrinsic( IntrinsicType.Void );
    }
}

/*
 * Simulates the CLR evaluation stack of one method body as a visitor walks its instructions
 * forward, recording the type signature of each value. For each visited instruction it first pops
 * the operands the opcode declares. It then pushes a result type derived from the opcode and its
 * operand. For branches and switches it copies the resulting stack into a table keyed by the
 * target sequence's token. On entering a sequence whose table entry holds a non-empty stack, that
 * stack replaces the current one, so state flows along jump edges, and callers read it through
 * Height and GetAt.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Reflection.Emit;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Implements <see cref="IMethodBodyVisitor"/> to maintain a local cache of the current stack frame.
    /// </summary>
    public sealed class StackTypeStatusTracker : IMethodBodyVisitor
    {
        /// <summary>
        /// The stack at the current point of the walk. It is a struct, so assigning it to or from
        /// states copies the Top reference and Depth instead of sharing one variable.
        /// </summary>
        private StackSnapshot trackerState;
        /// <summary>
        /// One saved stack per instruction sequence, indexed by the sequence token and written when
        /// a branch targets that sequence. A default entry has a null Top and a Depth of 0.
        /// </summary>
        private readonly StackSnapshot[] states;
        /// <summary>
        /// Module whose cache supplies the intrinsic type signatures pushed for constants,
        /// conversions, comparisons and string loads.
        /// </summary>
        private readonly ModuleDeclaration module;
        
        /// <summary>
        /// Initializes a new <see cref="StackTypeStatusTracker"/>.
        /// </summary>
        /// <param name="methodBody">Method body with which the new <see cref="StackTypeStatusTracker"/> will be
        /// initialized.</param>
        public StackTypeStatusTracker( MethodBodyDeclaration methodBody )
        {
            // Tokens at or above this count are ignored both when saving and when restoring, so
            // the array never has to grow.
            this.states = new StackSnapshot[methodBody.InstructionSequenceCount];
            this.module = methodBody.Module;
        }

        /// <summary>
        /// Resets to an empty stack with a null Top and a Depth of 0. It is called when
        /// finally-style blocks are entered and when exception handlers are left.
        /// </summary>
        private void Clear()
        {
            this.trackerState = new StackSnapshot();
        }

        /// <summary>
        /// Removes count entries by moving Top down the list without changing any node, so an
        /// earlier snapshot pointing at those nodes keeps its contents. A count of 0 leaves the
        /// stack unchanged.
        /// </summary>
        private void Pop( int count )
        {
            // Checked before anything is removed, so an underflow throws without leaving a partly
            // popped stack.
            if ( this.trackerState.Depth < count )
                throw new AssertionFailedException( "Stack underflow." );

            for ( int i = 0; i < count; i++ )
            {
                // Catches a Depth that claims more entries than the list actually holds.
                if ( this.trackerState.Top == null )
                    throw new AssertionFailedException( "Stack corrupted." );

                this.trackerState.Depth--;
                this.trackerState.Top = this.trackerState.Top.Next;
            }
        }

        /// <summary>
        /// Adds a type on top of the stack. Void is rejected because a void-returning call leaves
        /// nothing on the stack, and VisitInstruction skips the push for it.
        /// </summary>
        private void Push( ITypeSignature type )
        {
            if ( TypeSignatures.IntrinsicTypeSignature.Is( type, IntrinsicType.Void ) )
                throw new AssertionFailedException( "Cannot push void." );

            // Push item.
            this.trackerState.VerifyDepth();
            // Insertion goes through a ref to the field, so only the current state's Top is
            // replaced.
            SimpleLinkedListNode<ITypeSignature>.Insert( ref this.trackerState.Top, type );
            this.trackerState.Depth++;
            // The node count is checked before and after the insertion, and each check walks the
            // whole list, so every push costs time in proportion to the stack depth.
            this.trackerState.VerifyDepth();
        }

        /// <summary>
        /// Gets the height of the current stack.
        /// </summary>
        public int Height
        {
            get { return this.trackerState.Depth; }
        }

        /// <summary>
        /// Gets the type of a value on the stack.
        /// </summary>
        /// <param name="index">Position of the value on the stack of <c>0</c> for the
        /// value on top of the stack, <c>1</c> for the second value, etc.</param>
        public ITypeSignature GetAt( int index )
        {
            // Walks index links down from Top and throws when the list ends early. With two values
            // on the stack, GetAt(1) returns the lower one and GetAt(2) throws. Unlike
            // StackSnapshot.PeekAt, it checks nodes for null rather than comparing against Depth.
            SimpleLinkedListNode<ITypeSignature> node = this.trackerState.Top;
            for ( int i = 0; i < index; i++ )
            {
                if ( node == null )
                    throw new AssertionFailedException( "Stack underflow." );

                node = node.Next;
            }

            if ( node == null ) throw new AssertionFailedException( "Stack underflow." );
            return node.Value;
        }

        #region IMethodBodyVisitor Members

        /// <summary>
        /// Prepares the stack for a block that belongs to an exception handler. A block with no
        /// parent handler leaves the state as it is.
        /// </summary>
        void IMethodBodyVisitor.EnterInstructionBlock( InstructionBlock block, InstructionBlockExceptionHandlingKind containerKind )
        {
            ExceptionHandler handler = block.ParentExceptionHandler;
            if ( handler != null )
            {
                switch ( handler.Options )
                {
                    // A catch clause begins with the thrown exception object on the stack, so its
                    // catch type is pushed onto whatever the state already holds.
                    case ExceptionHandlingClauseOptions.Clause:
                        Push( handler.CatchType );
                        break;
                    case ExceptionHandlingClauseOptions.Filter:
                        // Filter clauses are not simulated, and reaching one stops the walk with
                        // an exception.
                        throw new NotImplementedException();
                    default:
                        // The remaining kinds, such as finally and fault, start with an empty
                        // stack.
                        this.Clear();
                        break;
                }
            }
        }

        void IMethodBodyVisitor.LeaveInstructionBlock( InstructionBlock block, InstructionBlockExceptionHandlingKind containerKind ) 
        {
            // We should really restore the stack to what was before entering the block, but it's cheaper just to track
            // the stack in the forward direction.
        }

        /// <summary>
        /// Before the first instruction of a sequence is visited, restores any stack that a branch
        /// saved for that sequence.
        /// </summary>
        void IMethodBodyVisitor.EnterInstructionSequence( InstructionSequence instructionSequence )
        {
            if ( instructionSequence.Token >= this.states.Length )
                return; // Happens for synthetic instructions introduced by debuggers.

            StackSnapshot newState = this.states[instructionSequence.Token];

            // Because the test is on Top, a saved empty stack cannot be told apart from a missing
            // entry. In both cases the current state carries on unchanged.
            if ( newState.Top != null )
            {
                // The stack has already been defined in other places. Copy it here.
                // We don't need to check the validity, because the validation pass was run first.
                this.trackerState = newState;
            }
        }

        void IMethodBodyVisitor.LeaveInstructionSequence( InstructionSequence instructionSequence )
        {
            // It seems that it is never necessary to restore stack states because we really simulate the
            // possible paths, i.e. we don't jump backward.
        }

        /// <summary>
        /// Does nothing. The stack for the handler body is set up when its block is entered.
        /// </summary>
        void IMethodBodyVisitor.EnterExceptionHandler( ExceptionHandler handler )
        {
        }

        void IMethodBodyVisitor.LeaveExceptionHandler( ExceptionHandler handler )
        {
            // Whatever the handler left on the stack is discarded, so the code after the handler
            // starts from an empty stack.
            this.Clear();
        }



#pragma warning disable 169



        /// <summary>
        /// Applies one instruction in three passes. It pops the count given by the opcode's pop
        /// behaviour, pushes a result type chosen by opcode, then saves the new state for any
        /// branch targets.
        /// </summary>
        void IMethodBodyVisitor.VisitInstruction( InstructionReader reader )
        {
            Instruction instruction = reader.CurrentInstruction;
            // This is a copy taken before the pops, and all PeekAt calls below read it. Index 0 is
            // therefore the instruction's last operand and index 1 the one before it, even after
            // this.trackerState has been shortened.
            StackSnapshot trackerState = this.trackerState;
            OpCodeInfo opCodeInfo = instruction.OpCodeInfo;

            // Remove popped values from stack.
            switch ( opCodeInfo.StackBehaviourPop )
            {
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                    this.Pop( 1 );
                    break;
                    
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                    this.Pop( 2 );
                    break;

                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                case StackBehaviour.Popref_popi_pop1:
                    this.Pop( 3 );
                    break;

                // For these opcodes the pop count depends on the method or the operand, not on the
                // opcode alone.
                case StackBehaviour.Varpop:
                    switch ( instruction.OpCodeNumber )
                    {
                        case OpCodeNumber.Ret:
                            // Ret pops a return value only when the enclosing method's return type
                            // is not void.
                            this.Pop( TypeSignatures.IntrinsicTypeSignature.Is( instruction.MethodBody.Method.ReturnParameter.ParameterType, IntrinsicType.Void ) ? 0 : 1 );
                            break;

                        case OpCodeNumber.Call:
                        case OpCodeNumber.Callvirt:
                        case OpCodeNumber.Newobj:
                            // An instance call or callvirt also pops the receiver, which was
                            // pushed before the arguments, while newobj creates its own receiver.
                            // A two-parameter instance method therefore pops 3 for call, and a
                            // two-parameter constructor pops 2 for newobj.
                            if ( !instruction.MethodOperand.IsStatic && instruction.OpCodeNumber != OpCodeNumber.Newobj )
                                this.Pop( 1 );

                            this.Pop( instruction.MethodOperand.ParameterCount );

                            break;

                        default:
                            throw new AssertionFailedException( string.Format( "Unexpected instruction {0} with VarPop behavior.", instruction.OpCodeNumber ) );
                    }
                    break;

                case StackBehaviour.Pop0:
                    break;

                // Any other pop behaviour, including one that empties the whole stack, is not
                // handled and throws.
                default:
                    throw new AssertionFailedException( string.Format( "Unexpected pop behavior for instruction {0}.", instruction.OpCodeNumber ) );
            }

            // Second pass: the operands are already gone, and the result type of the instruction
            // is pushed here.
            switch ( instruction.OpCodeNumber )
            {
                case OpCodeNumber.Ldc_I4_M1:
                case OpCodeNumber.Ldc_I4_0:
                case OpCodeNumber.Ldc_I4_1:
                case OpCodeNumber.Ldc_I4_2:
                case OpCodeNumber.Ldc_I4_3:
                case OpCodeNumber.Ldc_I4_4:
                case OpCodeNumber.Ldc_I4_5:
                case OpCodeNumber.Ldc_I4_6:
                case OpCodeNumber.Ldc_I4_7:
                case OpCodeNumber.Ldc_I4_8:
                case OpCodeNumber.Ldc_I4_S:
                case OpCodeNumber.Ldc_I4:
                    // All short and long forms of the 32-bit constant load push the same Int32
                    // signature, whatever value they carry.
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int32 ) );
                    break;
                case OpCodeNumber.Ldc_I8:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int64 ) );
                    break;
                case OpCodeNumber.Ldc_R4:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Single ) );
                    break;
                case OpCodeNumber.Ldc_R8:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Double ) );
                    break;

                // Comparisons push Boolean no matter what types were compared.
                case OpCodeNumber.Ceq:
                case OpCodeNumber.Cgt:
                case OpCodeNumber.Cgt_Un:
                case OpCodeNumber.Clt:
                case OpCodeNumber.Clt_Un:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Boolean ) );
                    break;

                case OpCodeNumber.Add:
                case OpCodeNumber.Sub:
                case OpCodeNumber.Add_Ovf:
                case OpCodeNumber.Add_Ovf_Un:
                case OpCodeNumber.Sub_Ovf:
                case OpCodeNumber.Sub_Ovf_Un:
                    // If the stack held p and then n on top before the add, topOfStack receives
                    // p's type from index 1 and belowTopOfStack receives n's type from index 0.
                    // Both are stripped with GetNakedType before the tests, and the stripped type
                    // is what gets pushed.
                    ITypeSignature topOfStack = trackerState.PeekAt( 1 ).GetNakedType( TypeNakingOptions.IgnoreAll );
                    ITypeSignature belowTopOfStack = trackerState.PeekAt( 0 ).GetNakedType( TypeNakingOptions.IgnoreAll );

                    // A pointer operand wins, then a native int operand, and in each test index 1
                    // is tried before index 0. For example, IntPtr at index 1 with Int32 at index
                    // 0 yields IntPtr, while two Int32 values fall through and yield the type at
                    // index 0.
                    if ( topOfStack is PointerTypeSignature )
                    {
                        this.Push( topOfStack );
                    }
                    else if ( belowTopOfStack is PointerTypeSignature )
                    {
                        this.Push( belowTopOfStack );
                    }
                    else if ( TypeSignatures.IntrinsicTypeSignature.Is( topOfStack, IntrinsicType.IntPtr ) )
                    {
                        this.Push( topOfStack );
                    }
                    else if ( TypeSignatures.IntrinsicTypeSignature.Is( belowTopOfStack, IntrinsicType.IntPtr ) )
                    {
                        this.Push( belowTopOfStack );
                    }
                    else
                    {
                        this.Push( belowTopOfStack ); // Suboptimal, should push double or float
                    }

                    break;

                case OpCodeNumber.Mul:
                case OpCodeNumber.Div:
                case OpCodeNumber.Div_Un:
                case OpCodeNumber.Rem:
                case OpCodeNumber.Rem_Un:
                case OpCodeNumber.And:
                case OpCodeNumber.Or:
                case OpCodeNumber.Xor:
                case OpCodeNumber.Neg:
                case OpCodeNumber.Not:
                case OpCodeNumber.Mul_Ovf:
                case OpCodeNumber.Mul_Ovf_Un:
                    // Pushes the type at index 0 of the pre-pop stack. For neg and not that is the
                    // only operand; for the binary operators it is the second one.
                    this.Push( trackerState.PeekAt( 0 ) );
                    break;

                case OpCodeNumber.Shl:
                case OpCodeNumber.Shr:
                case OpCodeNumber.Shr_Un:
                    // For shifts the shift amount sits at index 0, so the result takes the type of
                    // the shifted value at index 1.
                    this.Push( trackerState.PeekAt( 1 ) );
                    break;

                case OpCodeNumber.Ldind_I:
                case OpCodeNumber.Conv_Ovf_I_Un:
                case OpCodeNumber.Ldelem_I:
                case OpCodeNumber.Conv_I:
                case OpCodeNumber.Conv_Ovf_I:
                    // Indirect loads, element loads and conversions of the same width share a
                    // case. Each pushes the intrinsic for that width, so the source type has no
                    // effect.
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ) );
                    break;

                case OpCodeNumber.Ldind_I1:
                case OpCodeNumber.Conv_I1:
                case OpCodeNumber.Conv_Ovf_I1_Un:
                case OpCodeNumber.Ldelem_I1:
                case OpCodeNumber.Conv_Ovf_I1:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.SByte ) );
                    break;

                case OpCodeNumber.Ldind_I2:
                case OpCodeNumber.Conv_I2:
                case OpCodeNumber.Conv_Ovf_I2_Un:
                case OpCodeNumber.Ldelem_I2:
                case OpCodeNumber.Conv_Ovf_I2:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int16 ) );
                    break;

                case OpCodeNumber.Ldind_I4:
                case OpCodeNumber.Conv_I4:
                case OpCodeNumber.Conv_Ovf_I4_Un:
                case OpCodeNumber.Ldelem_I4:
                case OpCodeNumber.Conv_Ovf_I4:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int32 ) );
                    break;

                case OpCodeNumber.Ldind_I8:
                case OpCodeNumber.Conv_I8:
                case OpCodeNumber.Conv_Ovf_I8_Un:
                case OpCodeNumber.Ldelem_I8:
                case OpCodeNumber.Conv_Ovf_I8:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int64 ) );
                    break;

                case OpCodeNumber.Conv_Ovf_U_Un:
                case OpCodeNumber.Conv_Ovf_U:
                case OpCodeNumber.Conv_U:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.UIntPtr ) );
                    break;

                case OpCodeNumber.Ldind_U1:
                case OpCodeNumber.Conv_Ovf_U1_Un:
                case OpCodeNumber.Ldelem_U1:
                case OpCodeNumber.Conv_Ovf_U1:
                case OpCodeNumber.Conv_U1:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Byte ) );
                    break;

                case OpCodeNumber.Ldind_U2:
                case OpCodeNumber.Conv_Ovf_U2_Un:
                case OpCodeNumber.Ldelem_U2:
                case OpCodeNumber.Conv_Ovf_U2:
                case OpCodeNumber.Conv_U2:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.UInt16 ) );
                    break;

                case OpCodeNumber.Ldind_U4:
                case OpCodeNumber.Conv_U4:
                case OpCodeNumber.Conv_Ovf_U4_Un:
                case OpCodeNumber.Ldelem_U4:
                case OpCodeNumber.Conv_Ovf_U4:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.UInt32 ) );
                    break;

                case OpCodeNumber.Conv_U8:
                case OpCodeNumber.Conv_Ovf_U8_Un:
                case OpCodeNumber.Conv_Ovf_U8:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.UInt64 ) );
                    break;

                case OpCodeNumber.Ldind_R4:
                case OpCodeNumber.Conv_R4:
                case OpCodeNumber.Conv_R_Un:
                case OpCodeNumber.Ldelem_R4:
                    // Conv_R_Un is grouped with the single-precision cases here and pushes Single.
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Single ) );
                    break;

                case OpCodeNumber.Ldind_R8:
                case OpCodeNumber.Conv_R8:
                case OpCodeNumber.Ldelem_R8:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Double ) );
                    break;

                case OpCodeNumber.Ldlen:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int32 ) );
                    break;

                case OpCodeNumber.Call:
                case OpCodeNumber.Callvirt:
                    // The arguments and receiver were popped in the first pass. Only a non-void
                    // return type is pushed, which matches Push's refusal of void.
                    if ( !TypeSignatures.IntrinsicTypeSignature.Is( instruction.MethodOperand.ReturnType, IntrinsicType.Void ) )
                        this.Push( instruction.MethodOperand.ReturnType );
                    break;

                case OpCodeNumber.Castclass:
                case OpCodeNumber.Isinst:
                    this.Push( instruction.TypeOperand );
                    break;

                case OpCodeNumber.Newobj:
                    // The new object is tracked as the constructor's declaring type.
                    this.Push( instruction.MethodOperand.DeclaringType );
                    break;

                case OpCodeNumber.Newarr:
                    this.Push( new ArrayTypeSignature( instruction.TypeOperand ) );
                    break;

                // Argument loads take the index from the operand or from the opcode's short form.
                // LoadArg then maps that index to a parameter or to the implicit this.
                case OpCodeNumber.Ldarg: this.LoadArg( instruction, instruction.Int16Operand ); break;
                case OpCodeNumber.Ldarg_S: this.LoadArg( instruction, instruction.ByteOperand ); break;
                case OpCodeNumber.Ldarg_0: this.LoadArg( instruction, 0 ); break;
                case OpCodeNumber.Ldarg_1: this.LoadArg( instruction, 1 ); break;
                case OpCodeNumber.Ldarg_2: this.LoadArg( instruction, 2 ); break;
                case OpCodeNumber.Ldarg_3: this.LoadArg( instruction, 3 ); break;
                // The address forms pass true, so LoadArg and LoadLocal wrap the type in a pointer
                // signature.
                case OpCodeNumber.Ldarga: this.LoadArg( instruction, instruction.Int16Operand, true ); break;
                case OpCodeNumber.Ldarga_S: this.LoadArg( instruction, instruction.ByteOperand, true ); break;

                case OpCodeNumber.Ldloc: this.LoadLocal( instruction, instruction.Int16Operand ); break;
                case OpCodeNumber.Ldloc_S: this.LoadLocal( instruction, instruction.ByteOperand ); break;
                case OpCodeNumber.Ldloc_0: this.LoadLocal( instruction, 0 ); break;
                case OpCodeNumber.Ldloc_1: this.LoadLocal( instruction, 1 ); break;
                case OpCodeNumber.Ldloc_2: this.LoadLocal( instruction, 2 ); break;
                case OpCodeNumber.Ldloc_3: this.LoadLocal( instruction, 3 ); break;
                case OpCodeNumber.Ldloca: this.LoadLocal( instruction, instruction.Int16Operand, true ); break;
                case OpCodeNumber.Ldloca_S: this.LoadLocal( instruction, instruction.ByteOperand, true ); break;

                // Instance and static forms share LoadField, because any instance pop already
                // happened in the first pass.
                case OpCodeNumber.Ldfld: this.LoadField( instruction, false ); break;
                case OpCodeNumber.Ldflda: this.LoadField( instruction, true ); break;
                case OpCodeNumber.Ldsfld: this.LoadField( instruction, false ); break;
                case OpCodeNumber.Ldsflda: this.LoadField( instruction, true ); break;

                case OpCodeNumber.Ldelem:
                    this.Push( instruction.TypeOperand );
                    break;
                case OpCodeNumber.Box:
                    // Box pushes a pointer signature over the operand type, built with the same
                    // flag that the address loads use.
                    this.Push( new PointerTypeSignature( instruction.TypeOperand, true ) );
                    break;

                case OpCodeNumber.Unbox:
                case OpCodeNumber.Unbox_Any:
                    this.Push( instruction.TypeOperand );
                    break;

                case OpCodeNumber.Ldobj:
                    this.Push( instruction.TypeOperand );
                    break;

                case OpCodeNumber.Ldstr:
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.String ) );
                    break;

                case OpCodeNumber.Ldnull:
                    this.Push( TypeSignature.Null );
                    break;

                case OpCodeNumber.Ldftn:
                case OpCodeNumber.Ldvirtftn:
                    // The method pointer signature is built from the method the instruction
                    // references.
                    this.Push( new MethodPointerTypeSignature( new MethodSignature(instruction.MethodOperand) ) );
                    break;

                case OpCodeNumber.Ldelema:
                    this.Push( new PointerTypeSignature( instruction.TypeOperand, true ) );
                    break;

                case OpCodeNumber.Ldelem_Ref:
                    // Index 1 holds the array and index 0 the element index. When the array's
                    // naked type is an array signature, its element type is pushed; otherwise
                    // Object is pushed.
                    ArrayTypeSignature arrayType = trackerState.PeekAt( 1 ).GetNakedType( TypeNakingOptions.IgnoreAll ) as ArrayTypeSignature;
                    this.Push( arrayType != null ? arrayType.ElementType : this.module.Cache.GetIntrinsic( IntrinsicType.Object ) );
                    break;

                case OpCodeNumber.Ldind_Ref:
                    // The address at index 0 is cast to PointerTypeSignature, so an address
                    // tracked under any other signature raises InvalidCastException.
                    this.Push( ( (PointerTypeSignature) trackerState.PeekAt( 0 ) ).ElementType );
                    break;

                case OpCodeNumber.Ldtoken:
                case OpCodeNumber.Sizeof:
                    // Ldtoken and sizeof both push Int32 here.
                    this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int32 ) );
                    break;

                case OpCodeNumber.Dup:
                    // Dup's declared pop of one operand already ran, so two pushes of that
                    // operand's type give a net gain of one. A stack holding a single Int32 drops
                    // to depth 0, then rises to 2 with Int32 twice.
                    this.Push( trackerState.PeekAt( 0 ) );
                    this.Push( trackerState.PeekAt( 0 ) );
                    break;

                default:
                    // Instructions pushing a value must be handled explicitly above. As we do not want to handle
                    // all instructions, verify that we have not missed any one.
                    if ( opCodeInfo.StackBehaviourPush != StackBehaviour.Push0 )
                        throw new NotImplementedException(
                            string.Format( "Instruction {0} not implemented .", instruction.OpCodeNumber ) );

                    break;
            }

            // Third pass: the state saved for a target is the one after this instruction's pops
            // and pushes. For a conditional branch, the tested value is therefore already gone.
            // Fall-through simply keeps the current state.
            switch ( opCodeInfo.FlowControl )
            {
                case FlowControl.Branch:
                case FlowControl.Cond_Branch:
                    switch ( instruction.OpCodeNumber )
                    {
                        case OpCodeNumber.Switch:
                            // Every switch target receives the same snapshot.
                            foreach ( InstructionSequence sequence in instruction.GetSwitchTargetsOperand() )
                            {
                                this.SaveCurrentState( sequence );
                            }

                            break;
                        default:
                            // This overwrites any earlier snapshot for the target. When several
                            // branches reach one sequence, the snapshot from the branch visited
                            // last is kept.
                            this.SaveCurrentState( instruction.BranchTargetOperand );
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Copies the current state into the target's slot. Because the struct is copied, later
        /// assignments to trackerState's fields do not move the saved entry.
        /// </summary>
        private void SaveCurrentState( InstructionSequence sequence )
        {
            if ( sequence.Token >= this.states.Length )
                return; // Happens for synthetic instructions introduced by debuggers.

            this.states[sequence.Token] = this.trackerState;
        }

        /// <summary>
        /// Maps an argument index to a type. In a static method index n is Parameters[n]. In an
        /// instance method index 0 is the implicit this and index n is Parameters[n - 1], so
        /// ldarg.2 reads Parameters[1].
        /// </summary>
        private void LoadArg( Instruction instruction, int index, bool address = false )
        {
            ITypeSignature argType;

            if ( instruction.MethodBody.Method.IsStatic )
            {
                argType = instruction.MethodBody.Method.Parameters[index].ParameterType;
            }
            else
            {
                if ( index == 0 )
                {
                    // Special casing for the this type.
                    if ( instruction.MethodBody.Method.DeclaringType.BelongsToClassification(
                        TypeClassifications.ValueType ) )
                    {
                        argType = new PointerTypeSignature( instruction.MethodBody.Method.DeclaringType, true );
                    }
                    else
                    {
                        argType = instruction.MethodBody.Method.DeclaringType;
                    }
                }
                else
                {
                    argType = instruction.MethodBody.Method.Parameters[index - 1].ParameterType;
                }
            }

            if ( address )
            {
                argType = new PointerTypeSignature( argType, true );
            }

            this.Push( argType );
        }

        private void LoadLocal( Instruction instruction, int index, bool address = false )
        {
            // Looks up the declared type of the local at this index. The address forms wrap it in
            // a pointer signature, in the same way as LoadArg.
            ITypeSignature localType = instruction.MethodBody.GetLocalVariable( index ).Type;

            if ( address )
            {
                localType = new PointerTypeSignature( localType, true );
            }

            this.Push( localType );
        }

        private void LoadField( Instruction instruction, bool address = false )
        {
            // Pushes the field's declared type, or a pointer signature over it for the address
            // forms. Which object the field was read from plays no part.
            ITypeSignature fieldType = instruction.FieldOperand.FieldType;

            if ( address )
            {
                fieldType = new PointerTypeSignature( fieldType, true );
            }

            this.Push( fieldType );
        }

        /// <summary>
        /// A value-typed view of the stack: the head node of a singly linked list whose links run
        /// from the top value downward, plus a count that Push checks against the number of nodes.
        /// </summary>
        private struct StackSnapshot
        {
            public SimpleLinkedListNode<ITypeSignature> Top;
            public int Depth;

            /// <summary>
            /// Gets the value at a given height in the state stack. Does not pop the value.
            /// </summary>
            /// <param name="index">Value index from the top of the stack. 0=top, 1=second</param>
            public ITypeSignature PeekAt( int index )
            {
                // Only Depth is checked here. The walk below has no null checks and relies on
                // Depth matching the node count, which VerifyDepth enforces around each push.
                if ( index >= this.Depth )
                    throw new AssertionFailedException( "Stack underflow." );

                SimpleLinkedListNode<ITypeSignature> node = this.Top;
                for ( int i = 0; i < index; i++ )
                {
                    node = node.Next;
                }

                return node.Value;
            }

            public void VerifyDepth()
            {
                // Counts the nodes from Top to the end of the list and throws if the total differs
                // from Depth. An empty state passes with a null Top and a Depth of 0.
                int itemCount = 0;
                for ( SimpleLinkedListNode<ITypeSignature> node = this.Top; node != null; node = node.Next )
                {
                    itemCount++;
                }

                if ( itemCount != this.Depth )
                    throw new AssertionFailedException();
            }
        }



#pragma warning restore 169
        #endregion
    }
}

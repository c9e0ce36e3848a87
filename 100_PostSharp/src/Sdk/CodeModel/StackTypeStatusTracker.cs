/*
 * Computes, instruction by instruction, the types held on the evaluation stack of one method body
 * while a visitor walk feeds it blocks, sequences and instructions. The stack is kept as a singly
 * linked list of type signatures with a separate count. Each visited instruction first pops as
 * many entries as its pop behaviour demands. It then pushes a result type chosen from its opcode
 * and operands, reading operand types from a copy of the stack taken before the pops. At branches
 * the stack is stored for each target sequence and restored when that sequence is entered, while
 * exception handler blocks seed or clear the stack; Height and GetAt expose the stack at the
 * current point of the walk.
 */
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Tracks in a code reader the types of the objects pushed on the stack.
    /// </summary>
    public sealed class StackTypeStatusTracker : IMethodBodyVisitor
    {
        /// <summary>
        /// Value-type snapshot of the virtual stack: copying it copies only the head reference and
        /// the count, so a saved copy and the live stack can share list nodes.
        /// </summary>
        private struct Status
        {
            /// <summary>
            /// Top of the stack; null when the stack is empty. Each node's Next is the entry
            /// directly below it.
            /// </summary>
            public SimpleLinkedListNode<ITypeSignature> Head;
            /// <summary>
            /// Number of nodes reachable from Head, kept in step by Push and Pop and verified by
            /// CheckInvariants.
            /// </summary>
            public int Size;

            /// <summary>
            /// Returns the type at a depth counted from the top, so 0 is the last pushed value and
            /// 1 the one under it. For a binary operation 0 is the right operand and 1 the left.
            /// </summary>
            public ITypeSignature Peek( int position )
            {
                // Depth is checked against the stored count rather than by walking to a null node,
                // so a depth equal to or beyond Size fails before the walk starts.
                if ( position >= this.Size )
                {
                    throw new AssertionFailedException( "Stack underflow." );
                }

                // Walks down position nodes; with Size 3 and position 2 it follows Next twice and
                // returns the bottom entry.
                SimpleLinkedListNode<ITypeSignature> head = this.Head;
                for ( int i = 0; i < position; i++ )
                {
                    head = head.Next;
                }

                return head.Value;
            }

            /// <summary>
            /// Walks the whole list, so its cost grows with stack height; Push calls it before and
            /// after every insertion.
            /// </summary>
            public void CheckInvariants()
            {
                // Check that the Size field matches the number of items in the list.
                int count = 0;
                for ( var node = this.Head; node != null; node = node.Next )
                {
                    count++;
                }

                // Any mismatch between the counted nodes and Size means Head and Size were updated
                // out of step.
                if ( count != this.Size )
                {
                    throw new AssertionFailedException();
                }
            }
        }

        /// <summary>
        /// Stack as it stands after the last visited instruction; replaced wholesale when a
        /// sequence with a saved status is entered.
        /// </summary>
        private Status currentStatus;
        /// <summary>
        /// One saved stack per instruction sequence, indexed by the sequence's Token; filled by
        /// SaveSequenceStatus when a branch targets the sequence and read by
        /// EnterInstructionSequence.
        /// </summary>
        private readonly Status[] sequenceStatuses;
        /// <summary>
        /// Module whose type cache supplies the intrinsic signatures pushed for constants,
        /// conversions and similar opcodes.
        /// </summary>
        private readonly ModuleDeclaration module;

        
        /// <summary>
        /// Initializes a new <see cref="StackTypeStatusTracker"/>.
        /// </summary>
        /// <param name="methodBody">Method body.</param>
        public StackTypeStatusTracker(MethodBodyDeclaration methodBody)
        {
            // Sized from the body's sequence count, so only sequences whose Token is below that
            // count get a slot; both the save and the restore paths skip larger tokens.
            this.sequenceStatuses = new Status[methodBody.InstructionSequenceCount];
            this.module = methodBody.Module;
        }

        /// <summary>
        /// Replaces the stack with the default Status, leaving Head null and Size 0; used where a
        /// handler block starts or ends.
        /// </summary>
        private void Clear()
        {
            this.currentStatus = new Status();
        }


        /// <summary>
        /// Drops entries from the top by moving Head down; nodes are not changed, so a Status saved
        /// earlier keeps its own view of the list.
        /// </summary>
        private void Pop( int count )
        {
            // The count is checked up front so a short stack fails before anything is removed,
            // leaving the stack untouched; Pop(0) always passes.
            if ( this.currentStatus.Size < count )
            {
                throw new AssertionFailedException( "Stack underflow." );
            }

            for ( int i = 0; i < count; i++ )
            {
                // Guards against Size claiming more entries than the list holds.
                if ( this.currentStatus.Head == null )
                {
                    throw new AssertionFailedException( "Stack corrupted." );
                }

                // Size and Head move together on each step so the invariant checked by
                // CheckInvariants still holds after every removal.
                this.currentStatus.Size--;
                this.currentStatus.Head = this.currentStatus.Head.Next;
            }
        }

        /// <summary>
        /// Adds a type on top of the stack; every result pushed by VisitInstruction passes through
        /// here.
        /// </summary>
        private void Push( ITypeSignature type )
        {
            // Void is rejected because it never denotes a stack value; the call paths test for a
            // void return before calling Push.
            if ( type.IsIntrinsic( IntrinsicType.Void ) )
            {
                throw new AssertionFailedException( "Cannot push void." );
            }


            // The invariant is checked both before and after the insertion so a mismatch can be
            // told apart from one caused by this push.
            this.currentStatus.CheckInvariants();
            // Insert takes Head by reference and updates it, so the new type becomes the entry
            // that Peek(0) and GetAt(0) return.
            SimpleLinkedListNode<ITypeSignature>.Insert( ref this.currentStatus.Head, type );
            this.currentStatus.Size++;
            this.currentStatus.CheckInvariants();
        }


        /// <summary>
        /// Gets the current height of the virtual stack.
        /// </summary>
        public int Height
        {
            // Reflects the stack after the most recently visited instruction, not at an arbitrary
            // point in the body.
            get { return this.currentStatus.Size; }
        }

        /// <summary>
        /// Gets the item at a given position in the virtual stack.
        /// </summary>
        /// <param name="index">The position (0 is the top of the stack, etc.).</param>
        public ITypeSignature GetAt( int index )
        {
            // Unlike Status.Peek, this walk ends on a null node rather than on Size, so index 0 on
            // an empty stack also fails.
            SimpleLinkedListNode<ITypeSignature> current = this.currentStatus.Head;

            for ( int i = 0; i < index; i++ )
            {
                if ( current == null )
                    throw new AssertionFailedException( "Stack underflow." );
                current = current.Next;
            }

            if ( current == null )
                throw new AssertionFailedException( "Stack underflow."  );

            return current.Value;
        }

        /// <summary>
        /// Seeds the stack when a block that belongs to an exception handler is entered, because
        /// the runtime starts such blocks with a known stack.
        /// </summary>
        void IMethodBodyVisitor.EnterInstructionBlock( InstructionBlock instructionBlock )
        {
          
            // Blocks without a parent handler leave the stack as it was carried in.
            if ( instructionBlock.ParentExceptionHandler != null )
            {
                switch ( instructionBlock.ParentExceptionHandler.Options )
                {
                    // A catch block starts with the caught exception on the stack, typed as the
                    // clause's catch type.
                    case ExceptionHandlingClauseOptions.Clause:
                        this.Push( instructionBlock.ParentExceptionHandler.CatchType );
                        break;
                    // A filter block starts with the exception as well; no catch type is tied to a
                    // filter, so the module's signature for System.Exception is pushed.
                    case ExceptionHandlingClauseOptions.Filter:
                        this.Push( instructionBlock.MethodBody.Module.Cache.GetType( typeof( Exception ) ) );
                        break;
                    // Finally, fault and any other clause kinds start with an empty stack.
                    default:
                        this.Clear();
                        break;
                }
            }
        }

        /// <summary>
        /// Handler blocks are left with an empty stack, so nothing pushed inside a handler leaks
        /// into the code visited after it.
        /// </summary>
        void IMethodBodyVisitor.LeaveInstructionBlock( InstructionBlock instructionBlock )
        {
            if ( instructionBlock.IsExceptionHandler )
            {
                this.Clear();
            }
        }


        /// <summary>
        /// Restores the stack recorded by an earlier branch to this sequence; without a saved
        /// status the stack from the previous instruction carries over, which models fall-through.
        /// </summary>
        void IMethodBodyVisitor.EnterInstructionSequence( InstructionSequence instructionSequence )
        {
            // Tokens outside the array have no slot and are skipped, leaving the current stack in
            // place.
            if (instructionSequence.Token >= sequenceStatuses.Length)
            {
                return;
            }

            Status sequenceStatus = this.sequenceStatuses[instructionSequence.Token];
            // A saved empty stack looks the same as a slot never written, so in both cases the
            // carried-over stack is kept.
            if ( sequenceStatus.Head != null )
            {
                this.currentStatus = sequenceStatus;
            }
        }

        /// <summary>
        /// Nothing to do at the end of a sequence: branch targets are saved at the branch
        /// instruction itself.
        /// </summary>
        void IMethodBodyVisitor.LeaveInstructionSequence( InstructionSequence instructionSequence )
        {
           // nop.
        }

        /// <summary>
        /// Pops the operands of one instruction, then pushes its result and records the stack for
        /// branch targets. Every pop case ends with a jump to the Pop0 case, so the push and branch
        /// logic is shared.
        /// </summary>
        void IMethodBodyVisitor.VisitInstruction( InstructionReader instructionReader )
        {
            Instruction instruction = instructionReader.CurrentInstruction;
            // Snapshot taken before any pop; because Pop only moves Head, this copy still sees the
            // operands the instruction consumes, which the result rules below read via Peek.
            Status oldStatus = this.currentStatus;
            
            OpCodeInfo opCodeInfo = instruction.OpCodeInfo;
            // The outer switch handles popping by stack behaviour; the Pop0 case then handles
            // pushing by opcode.
            switch ( opCodeInfo.StackBehaviourPop )
            {
                // Reached directly by instructions that pop nothing and, after their pops, by
                // every other instruction through goto case.
                case StackBehaviour.Pop0:
                    switch ( instruction.OpCodeNumber )
                    {
                        // All short and long 32-bit constant loads yield Int32 regardless of the
                        // value.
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

                        // Comparisons pop two operands (through the Pop1_pop1 case) and push a
                        // Boolean result.
                        case OpCodeNumber.Ceq:
                        case OpCodeNumber.Cgt:
                        case OpCodeNumber.Cgt_Un:
                        case OpCodeNumber.Clt:
                        case OpCodeNumber.Clt_Un:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Boolean ) );
                            break;

                        // Binary arithmetic operators.
                        case OpCodeNumber.Add:
                        case OpCodeNumber.Sub:
                        case OpCodeNumber.Add_Ovf:
                        case OpCodeNumber.Add_Ovf_Un:
                        case OpCodeNumber.Sub_Ovf:
                        case OpCodeNumber.Sub_Ovf_Un:

                            // I select the type of the result according to binary operators typing rules
                            // given in ECMA-335 I, 12.1 table   
                            ITypeSignature type1 = oldStatus.Peek( 1 ).GetNakedType( TypeNakingOptions.Default );
                            // type1 is the left operand (one below the top) and type2 the right
                            // one (the top). Both are made naked with the default options before
                            // the checks below.
                            ITypeSignature type2 = oldStatus.Peek( 0 ).GetNakedType( TypeNakingOptions.Default );

                            // Priority order: a pointer on either side wins, then a native int on
                            // either side, then the right operand. For example pointer + Int32
                            // gives the pointer, Int32 + IntPtr gives IntPtr, and Int32 + Int32
                            // gives Int32.
                            if ( type1.IsPointer() )
                            {
                                this.Push( type1 ); // (4) & (6)
                            }
                            else if ( type2.IsPointer() )
                            {
                                this.Push( type2 ); // symmetric of (4) & (6)
                            }
                            else if ( type1.IsIntrinsic( IntrinsicType.IntPtr ) )
                            {
                                this.Push( type1 ); // (11)
                            }
                            else if ( type2.IsIntrinsic( IntrinsicType.IntPtr ) )
                            {
                                this.Push( type2 ); // symmetric of (11)
                            }
                            else
                            {
                                // With neither operand a pointer nor IntPtr, the right operand's
                                // type is taken as the result.
                                this.Push( type2 ); // (1) to (3), int32 then other...               
                            }

                            break;

                        // For the unary Neg and Not the stack held one operand, so Peek(0) on the
                        // snapshot is that operand itself.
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
                            // Result is the same than right operand (ECMA-335 I  12.1 table)
                            this.Push( oldStatus.Peek( 0 ) );
                            break;

                        // The shift amount is on top and the shifted value below it, hence depth 1
                        // on the snapshot, so shifting an Int64 by an Int32 yields Int64.
                        case OpCodeNumber.Shl:
                        case OpCodeNumber.Shr:
                        case OpCodeNumber.Shr_Un:
                            // Result is the same than the shifted value (ECMA-335 III 1.5 table)
                            this.Push( oldStatus.Peek( 1 ) );
                            break;

                        // Conversion opcodes
                        case OpCodeNumber.Conv_I:
                        // Conversions, typed indirect loads and typed element loads share a case
                        // when they produce the same type; their operands were already popped by
                        // the outer switch.
                        case OpCodeNumber.Conv_Ovf_I:
                        case OpCodeNumber.Conv_Ovf_I_Un:
                        case OpCodeNumber.Ldind_I:
                        case OpCodeNumber.Ldelem_I:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ) );
                            break;

                        case OpCodeNumber.Conv_I1:
                        case OpCodeNumber.Conv_Ovf_I1:
                        case OpCodeNumber.Conv_Ovf_I1_Un:
                        case OpCodeNumber.Ldind_I1:
                        case OpCodeNumber.Ldelem_I1:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.SByte ) );
                            break;

                        case OpCodeNumber.Conv_I2:
                        case OpCodeNumber.Conv_Ovf_I2:
                        case OpCodeNumber.Conv_Ovf_I2_Un:
                        case OpCodeNumber.Ldind_I2:
                        case OpCodeNumber.Ldelem_I2:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int16 ) );
                            break;

                        case OpCodeNumber.Conv_I4:
                        case OpCodeNumber.Conv_Ovf_I4:
                        case OpCodeNumber.Conv_Ovf_I4_Un:
                        case OpCodeNumber.Ldind_I4:
                        case OpCodeNumber.Ldelem_I4:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int32 ) );
                            break;

                        case OpCodeNumber.Conv_I8:
                        case OpCodeNumber.Conv_Ovf_I8:
                        case OpCodeNumber.Conv_Ovf_I8_Un:
                        case OpCodeNumber.Ldind_I8:
                        case OpCodeNumber.Ldelem_I8:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int64 ) );
                            break;

                        case OpCodeNumber.Conv_U:
                        case OpCodeNumber.Conv_Ovf_U:
                        case OpCodeNumber.Conv_Ovf_U_Un:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.UIntPtr ) );
                            break;

                        case OpCodeNumber.Conv_U1:
                        case OpCodeNumber.Conv_Ovf_U1:
                        case OpCodeNumber.Conv_Ovf_U1_Un:
                        case OpCodeNumber.Ldind_U1:
                        case OpCodeNumber.Ldelem_U1:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Byte ) );
                            break;

                        case OpCodeNumber.Conv_U2:
                        case OpCodeNumber.Conv_Ovf_U2:
                        case OpCodeNumber.Conv_Ovf_U2_Un:
                        case OpCodeNumber.Ldind_U2:
                        case OpCodeNumber.Ldelem_U2:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.UInt16 ) );
                            break;

                        case OpCodeNumber.Conv_U4:
                        case OpCodeNumber.Conv_Ovf_U4:
                        case OpCodeNumber.Conv_Ovf_U4_Un:
                        case OpCodeNumber.Ldind_U4:
                        case OpCodeNumber.Ldelem_U4:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.UInt32 ) );
                            break;

                        case OpCodeNumber.Conv_U8:
                        case OpCodeNumber.Conv_Ovf_U8:
                        case OpCodeNumber.Conv_Ovf_U8_Un:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.UInt64 ) );
                            break;

                        case OpCodeNumber.Conv_R4:
                        // Conv_R_Un is grouped with the 32-bit float loads, so it pushes Single.
                        case OpCodeNumber.Conv_R_Un:
                        case OpCodeNumber.Ldind_R4:
                        case OpCodeNumber.Ldelem_R4:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Single ) );
                            break;

                        case OpCodeNumber.Conv_R8:
                        case OpCodeNumber.Ldind_R8:
                        case OpCodeNumber.Ldelem_R8:
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Double ) );
                            break;

                        // Other...
                        case OpCodeNumber.Ldlen:
                            // Array length is pushed as Int32.
                            this.Push( this.module.Cache.GetIntrinsic( IntrinsicType.Int32 ) );
                            break;

                        // Arguments were popped in the Varpop case; only a non-void return type is
                        // pushed, as Push rejects void.
                        case OpCodeNumber.Call:
                        case OpCodeNumber.Callvirt:
                            if ( !((IMethodSignature) instruction.MethodOperand).ReturnType.IsIntrinsic( IntrinsicType.Void ) )
                            {
                                this.Push( ((IMethodSignature) instruction.MethodOperand).ReturnType );
                            }
                            break;
                        // Calli reads its return type from the signature operand rather than from
                        // a method operand.
                        case OpCodeNumber.Calli:
                            {
                                // The cast assumes the signature operand of calli is a method
                                // signature; another kind throws InvalidCastException.
                                IMethodSignature mdSig = (IMethodSignature)instruction.SignatureOperand;
                                if (!mdSig.ReturnType.IsIntrinsic(IntrinsicType.Void))
                                {
                                    this.Push(mdSig.ReturnType);
                                }
                            }
                            break;
                        // Both yield the operand type, whatever the type of the popped reference
                        // was.
                        case OpCodeNumber.Castclass:
                        case OpCodeNumber.Isinst:
                            this.Push( instruction.TypeOperand );
                            break;

                        // The constructor's arguments were popped in the Varpop case; the new
                        // object is typed as the constructor's declaring type.
                        case OpCodeNumber.Newobj:
                            this.Push( ((IMember) instruction.MethodOperand).DeclaringType );
                            break;

                        // The element count was popped; a single-dimension array of the operand
                        // type is pushed.
                        case OpCodeNumber.Newarr:
                            this.Push( new ArrayTypeSignature( instruction.TypeOperand ) );
                            break;

                        // The argument index comes from the operand width of each form: 16-bit for
                        // ldarg, 8-bit for ldarg.s, or fixed in the opcode for ldarg.0 to ldarg.3.
                        case OpCodeNumber.Ldarg:
                            this.PushArgument( instruction, instruction.Int16Operand );
                            break;
                        case OpCodeNumber.Ldarg_S:
                            this.PushArgument( instruction, instruction.ByteOperand );
                            break;
                        // Index 0 here is the raw argument slot, which PushArgument maps to "this"
                        // in an instance method.
                        case OpCodeNumber.Ldarg_0:
                            this.PushArgument( instruction, 0 );
                            break;
                        case OpCodeNumber.Ldarg_1:
                            this.PushArgument( instruction, 1 );
                            break;
                        case OpCodeNumber.Ldarg_2:
                            this.PushArgument( instruction, 2 );
                            break;
                        case OpCodeNumber.Ldarg_3:
                            this.PushArgument( instruction, 3 );
                            break;

                        // Address-of forms reuse the same lookup and wrap the result in a pointer
                        // signature.
                        case OpCodeNumber.Ldarga:
                            this.PushArgument( instruction, instruction.Int16Operand, true );
                            break;
                        case OpCodeNumber.Ldarga_S:
                            this.PushArgument( instruction, instruction.ByteOperand, true );
                            break;

                        // Local indexes follow the same operand widths as the argument loads.
                        case OpCodeNumber.Ldloc:
                            this.PushLocal( instruction, instruction.Int16Operand );
                            break;


                        case OpCodeNumber.Ldloc_S:
                            this.PushLocal( instruction, instruction.ByteOperand );
                            break;
                        case OpCodeNumber.Ldloc_0:
                            this.PushLocal( instruction, 0 );
                            break;
                        case OpCodeNumber.Ldloc_1:
                            this.PushLocal( instruction, 1 );
                            break;
                        case OpCodeNumber.Ldloc_2:
                            this.PushLocal( instruction, 2 );
                            break;
                        case OpCodeNumber.Ldloc_3:
                            this.PushLocal( instruction, 3 );
                            break;
                        case OpCodeNumber.Ldloca:
                            this.PushLocal( instruction, instruction.Int16Operand, true );
                            break;
                        case OpCodeNumber.Ldloca_S:
                            this.PushLocal( instruction, instruction.ByteOperand, true );
                            break;
                        // Static and instance field loads push the same type; for ldfld the object
                        // reference was already popped as Pop1.
                        case OpCodeNumber.Ldfld:
                            this.PushField( instruction );
                            break;
                        case OpCodeNumber.Ldflda:
                            this.PushField( instruction, true );
                            break;
                        case OpCodeNumber.Ldsfld:
                            this.PushField( instruction );
                            break;
                        case OpCodeNumber.Ldsflda:
                            this.PushField( instruction, true );
                            break;


                        case OpCodeNumber.Ldelem:
                            this.Push( instruction.TypeOperand );
                            break;

                        // Boxing pushes a pointer signature over the value type, in the same form
                        // the address loads use, not Object.
                        case OpCodeNumber.Box:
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

                        // Null has no type of its own, so the sentinel signature stands for it on
                        // the stack.
                        case OpCodeNumber.Ldnull:
                            this.Push( TypeSignature.Sentinel );
                            break;

                        // A method pointer signature built from the operand's signature is pushed,
                        // so later code sees the full target signature.
                        case OpCodeNumber.Ldftn:
                        case OpCodeNumber.Ldvirtftn:
                            this.Push( new MethodPointerTypeSignature(  new MethodSignature( (IMethodSignature) instruction.MethodOperand ) ) );
                            break;

                        case OpCodeNumber.Ldelema:
                            this.Push(new PointerTypeSignature(instruction.TypeOperand, true));
                            break;

                        case OpCodeNumber.Ldelem_Ref:
                            // The array reference is one below the index, hence depth 1. If it is
                            // a known array signature after dropping modifiers, its element type
                            // is pushed; otherwise Object.
                            this.Push(oldStatus.Peek(1).GetNakedType(TypeNakingOptions.IgnoreModifiers) is ArrayTypeSignature arrayType
                                          ? arrayType.ElementType
                                          : this.module.Cache.GetIntrinsic(IntrinsicType.Object));
                            break;

                        case OpCodeNumber.Ldind_Ref:
                            // Expects the popped address to be typed as a pointer signature and
                            // pushes its element type; any other type throws InvalidCastException.
                            this.Push(((PointerTypeSignature)oldStatus.Peek(0)).ElementType);
                            break;

                        // Both are pushed as Int32 here.
                        case OpCodeNumber.Ldtoken:
                        case OpCodeNumber.Sizeof:
                            this.Push(this.module.Cache.GetIntrinsic(IntrinsicType.Int32));
                            break;

                        // Dup popped its operand through Pop1, so pushing the snapshot's top twice
                        // leaves one extra copy: a stack of [A] becomes [A, A].
                        case OpCodeNumber.Dup:
                            this.Push( oldStatus.Peek( 0 ) );
                            this.Push( oldStatus.Peek( 0 ) );
                            break;

                        // opCodeInfo.StackBehaviourPush = StackBehaviour.Push0 is sufficient.
                        default:
                            // Any opcode that reaches here and would push a value has no typing
                            // rule, which is reported rather than silently leaving the stack too
                            // short.
                            if (opCodeInfo.StackBehaviourPush != StackBehaviour.Push0)
                            {
                                throw new NotImplementedException( string.Format( CultureInfo.InvariantCulture,
                                    "Instruction {0} not implemented .", instruction.OpCodeNumber ) );
                            }
                            break;
                    }

                    // Branching operators.
                    switch ( opCodeInfo.FlowControl )
                    {
                        // Runs after the push, so each target receives the stack as it stands
                        // after this instruction, with the tested condition or switch index
                        // already popped.
                        case FlowControl.Branch:
                        case FlowControl.Cond_Branch:
                            // Switch is the one branch whose operand is a list of targets; each
                            // target gets the same stack.
                            if ( instruction.OpCodeNumber == OpCodeNumber.Switch )
                            {
                                // switch operator.
                                foreach ( InstructionSequence sequence in instruction.GetSwitchTargetsOperand() )
                                {
                                    // A saved status only takes effect when that sequence is
                                    // entered after this point.
                                    this.SaveSequenceStatus( sequence );
                                }
                            }
                            else
                            {
                                // Unconditional and conditional branches save the same stack for
                                // their single target.
                                this.SaveSequenceStatus( instruction.BranchTargetOperand );
                            }

                            break;
                    }

                    break;

                // One-operand behaviours all pop exactly one entry before the shared push logic.
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                    // The jump to Pop0 lets the push rules and the branch saving run for this
                    // instruction too.
                    this.Pop( 1 );
                    goto case StackBehaviour.Pop0;

                // Two-operand behaviours, such as binary arithmetic and comparisons, pop two
                // entries; their types remain readable from the snapshot.
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                    this.Pop( 2 );
                    goto case StackBehaviour.Pop0;

                // Three-operand behaviours, such as stores into array elements, pop three entries.
                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                case StackBehaviour.Popref_popi_pop1:
                    this.Pop( 3 );
                    goto case StackBehaviour.Pop0;

                // The number of popped entries depends on the instruction: the method's return
                // value, or a call's arguments.
                case StackBehaviour.Varpop:
                    switch ( instruction.OpCodeNumber )
                    {
                        case OpCodeNumber.Ret:
                            // Ret pops the return value only when the enclosing method returns
                            // something.
                            if ( instruction.MethodBody.Method.ReturnParameter.ParameterType.IsIntrinsic( IntrinsicType.Void ) )
                                this.Pop( 0 );
                            else
                                this.Pop( 1 );
                            break;

                        case OpCodeNumber.Call:
                        case OpCodeNumber.Callvirt:
                            // Instance calls also consume the target object beneath the arguments,
                            // so a call to an instance method with two parameters pops three
                            // entries in all.
                            if (!((IMember)instruction.MethodOperand).IsStatic)
                            {
                                this.Pop(1); // "this"
                            }
                            goto case OpCodeNumber.Newobj;

                        // Newobj pops only the declared parameters, because the object is created
                        // by the instruction rather than passed in.
                        case OpCodeNumber.Newobj:
                            this.Pop( ((IMethodSignature) instruction.MethodOperand).ParameterCount );
                            break;

                        case OpCodeNumber.Calli:
                            {
                                var calliSig = (IMethodSignature)instruction.SignatureOperand;
                                // The extra entry is the function pointer on top of the arguments.
                                this.Pop(calliSig.ParameterCount + 1);
                                break;
                            }

                        // Only ret, call, callvirt, newobj and calli are handled as variable-pop
                        // instructions; anything else stops the walk.
                        default:
                            throw new AssertionFailedException(
                                string.Format( CultureInfo.InvariantCulture,
                                               "Unexpected instruction {0} with VarPop behavior.",
                                               instruction.OpCodeNumber ) );
                    }

                    // After the variable pop, the result push (for example a call's return type)
                    // is done by the Pop0 case.
                    goto case StackBehaviour.Pop0;


                // Behaviours not listed above, including the variable-push ones, are reported as
                // unexpected.
                default:
                    throw new AssertionFailedException( string.Format( CultureInfo.InvariantCulture,
                                                                       "Unexpected pop behavior for instruction {0}.",
                                                                       instruction.OpCodeNumber ) );
            }
        }

        /// <summary>
        /// Copies the current stack into the target sequence's slot, replacing whatever an earlier
        /// branch stored there.
        /// </summary>
        private void SaveSequenceStatus(InstructionSequence sequence)
        {
            // Targets without a slot are skipped.
            if (sequence.Token < sequenceStatuses.Length)
            {
                this.sequenceStatuses[sequence.Token] = this.currentStatus;
            }
        }

        /// <summary>
        /// Maps a raw argument slot to its declared type, accounting for the implicit "this" of
        /// instance methods.
        /// </summary>
        private void PushArgument(Instruction instruction, int position, bool address = false)
        {
            ITypeSignature type;
            // In static methods slots map straight to the declared parameters.
            if (instruction.MethodBody.Method.IsStatic)
            {
                type = instruction.MethodBody.Method.Parameters[position].ParameterType;
            }
            else
            {
                // In instance methods slot 0 is the receiver and the declared parameters start at
                // slot 1.
                if (position == 0)
                {
                    // This is the "this" parameter.
                    if (instruction.MethodBody.Method.DeclaringType.IsValueType())
                    {
                        // For a value type the receiver is an address of the declaring type, so it
                        // is typed as a pointer to it.
                        type = new PointerTypeSignature(instruction.MethodBody.Method.DeclaringType, true);
                    }
                    else
                    {
                        type = instruction.MethodBody.Method.DeclaringType;
                    }
                }
                else
                {
                    // Shift by one past the receiver: in an instance method ldarg.2 reads
                    // Parameters[1].
                    type = instruction.MethodBody.Method.Parameters[position-1].ParameterType;
                }
            }
            // The address flag wraps after the lookup, so ldarga.0 of a value-type method yields a
            // pointer wrapped around the receiver pointer.
            if (address)
            {
                type = new PointerTypeSignature(type, true);
            }
            this.Push(type);
        }

        /// <summary>
        /// Pushes a local variable's declared type, or a pointer to it for the address forms.
        /// </summary>
        private void PushLocal(Instruction instruction, int position, bool address = false)
        {
            // The position is the raw local index as encoded in the instruction.
            ITypeSignature type = instruction.MethodBody.GetLocalVariable(position).Type;
            if (address)
            {
                type = new PointerTypeSignature(type, true);
            }
            this.Push(type);
        }

        /// <summary>
        /// Field loads push the field's declared type, or a pointer to it for the address forms;
        /// static and instance fields are handled alike.
        /// </summary>
        private void PushField(Instruction instruction, bool address = false)
        {
            ITypeSignature type = instruction.FieldOperand.FieldType;
            if (address)
            {
                type = new PointerTypeSignature(type, true);
            } 
            this.Push( type );
        }
    }
}

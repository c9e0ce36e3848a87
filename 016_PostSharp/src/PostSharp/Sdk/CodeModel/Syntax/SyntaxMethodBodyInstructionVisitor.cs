/*
 * Translates each IL instruction into an edit of the body's symbolic stack and current sequence.
 * Loads and pure operations pop their operands and push a single expression node, so nested IL
 * computations become nested expressions. Stores, void calls, returns, throws and branches instead
 * append statements, after AppendStatement has spilled any stack entries that cannot be moved past
 * them. Jumps copy the live stack into the target's input temporaries, conditional branches and
 * switch cases wrap their goto in a new branch sequence, and opcodes with signed and unsigned
 * forms reinterpret their operands through ToSigned and ToUnsigned. InstructionContext carries the
 * body, the current sequence and the argument expressions into every handler.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using PostSharp.Reflection.MethodBody;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed partial class SyntaxMethodBody
    {
        private sealed partial class InstructionTranslator : OpCodeActionDispatcher<InstructionContext>
        {
            /// <summary>
            /// Emits nothing and leaves the stack unchanged.
            /// </summary>
            public override void Handle_Nop( Instruction instruction, InstructionContext context )
            {
            }


            /// <summary>
            /// Pushes a clone, so each use of an argument is a separate node in the tree.
            /// </summary>
            public override void Handle_Ldarg( Instruction instruction, InstructionContext context, int index )
            {
                context.methodBody.Push( GetArgument( context, index ) );
            }


            /// <summary>
            /// Maps an IL argument number to a slot of context.arguments, where slot 0 is this. A
            /// static method has no this, so its indexes move up by one: ldarg.1 in a static method
            /// reads slot 2, the second parameter, while in an instance method it reads slot 1, the
            /// first parameter. The expression is cloned because the same slot is read for every
            /// load.
            /// </summary>
            private static Expression GetArgument( InstructionContext context, int index )
            {
                MethodDefDeclaration method = context.methodBody.methodBody.Method;

                if ( method.IsStatic )
                {
                    index++;
                }

                return context.arguments[index].Clone();
            }


            /// <summary>
            /// Pushes a reference to the local; no statement is emitted.
            /// </summary>
            public override void Handle_Ldloc( Instruction instruction, InstructionContext context, int index )
            {
                context.methodBody.Push( GetLocalVariable( instruction, context, index ) );
            }


            /// <summary>
            /// Resolves the symbol through the body's cache of nameless symbols. It passes along
            /// what the current sequence's GetAssignedValue reports for that symbol, which
            /// AppendAssignment records on every store to a local in this sequence.
            /// </summary>
            private static LocalVariableExpression GetLocalVariable( Instruction instruction, InstructionContext context, int index )
            {
                LocalVariableSymbol symbol = context.methodBody.GetLocalVariableSymbol( index );
                return new LocalVariableExpression( context.methodBody, symbol, context.currentSequence.GetAssignedValue( symbol ) );
            }


            /// <summary>
            /// The value is popped before AppendAssignment spills the rest of the stack, so only
            /// entries pushed before the value are evaluated ahead of the store.
            /// </summary>
            public override void Handle_Stloc( Instruction instruction, InstructionContext context, int index )
            {
                Expression value = context.methodBody.Pop();
                AppendAssignment( context, GetLocalVariable( instruction, context, index ), value );
            }


            /// <summary>
            /// Spills first, then appends. If the statement went in first, a non-reorderable value
            /// still waiting on the stack would seem to run after it. Example: with [h()] on the
            /// stack, a void call g() appends "__s_1 = h(); g();" when h() cannot be reordered,
            /// keeping the IL order of the two calls.
            /// </summary>
            private static void AppendStatement( InstructionContext context, Expression expression )
            {
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence );
                context.currentSequence.AppendExpression( expression );
            }


            /// <summary>
            /// Builds target = value as a void-typed assignment statement. When the target is an
            /// ILocalVariableExpression, the value is also recorded on the sequence with
            /// AddAssignment, and later loads of that local in the same sequence receive it through
            /// GetLocalVariable.
            /// </summary>
            private static void AppendAssignment( InstructionContext context, Expression target, Expression value )
            {
                AppendStatement( context, new BinaryExpression( context.methodBody, MethodBodyElementKind.Assign,
                                                                context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Void ), target, value ) );

                ILocalVariableExpression localVariableExpression = target as ILocalVariableExpression;

                if ( localVariableExpression != null )
                {
                    context.currentSequence.AddAssignment( localVariableExpression.LocalVariable, value );
                }
            }


            /// <summary>
            /// Pushes the address of the argument rather than its value.
            /// </summary>
            public override void Handle_Ldarga( Instruction instruction, InstructionContext context, int index )
            {
                Expression argument = GetArgument( context, index );
                context.methodBody.Push( CreateAddressOf( instruction, argument ) );
            }


            /// <summary>
            /// The address is a managed pointer to the expression's type and carries the readonly
            /// prefix flag; the body is taken from the expression itself.
            /// </summary>
            private static UnaryExpression CreateAddressOf( Instruction instruction, Expression expression )
            {
                return new AddressOfExpression( expression.ParentMethodBody, new PointerTypeSignature( expression.ReturnType, true ), expression,
                                                InstructionPrefixExtensions.IsReadOnly( instruction.Prefixes ) );
            }


            /// <summary>
            /// Pops the new value, spills the stack with all set, then stores. Example: with [p] on
            /// the stack from ldarg.1 and starg.1 storing 5, "__s_1 = p" is appended before "p =
            /// 5", and the later use reads __s_1.
            /// </summary>
            public override void Handle_Starg( Instruction instruction, InstructionContext context, int index )
            {
                Expression value = context.methodBody.Pop();

                // Reads of the parameter still on the stack must see the value before this store.
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence, true );
                AppendAssignment( context, GetArgument( context, index ), value );
            }


            /// <summary>
            /// Pushes the address of the local rather than its value.
            /// </summary>
            public override void Handle_Ldloca( Instruction instruction, InstructionContext context, int index )
            {
                Expression localVariable = GetLocalVariable( instruction, context, index );
                context.methodBody.Push( CreateAddressOf( instruction, localVariable ) );
            }


            /// <summary>
            /// Clones the body's shared null constant, typed Object, so each ldnull is its own
            /// node.
            /// </summary>
            public override void Handle_Ldnull( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( context.methodBody.nullExpression.Clone() );
            }


            /// <summary>
            /// Constants become typed leaf nodes; this one is typed Int32 and holds the value the
            /// dispatcher passes.
            /// </summary>
            public override void Handle_Ldc_I4( Instruction instruction, InstructionContext context, int value )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Int32 ), value ) );
            }


            public override void Handle_Ldc_I8( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Int64 ), instruction.Int64Operand ) );
            }


            public override void Handle_Ldc_R4( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Single ), instruction.SingleOperand ) );
            }


            public override void Handle_Ldc_R8( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Double ), instruction.DoubleOperand ) );
            }


            /// <summary>
            /// Evaluates the value once into a new temporary with an assignment statement, then
            /// pushes two references to it, each still carrying the original expression. Example:
            /// dup after a call f() appends "__s_4 = f()" and leaves [__s_4, __s_4], so f() is not
            /// run twice when both copies are used.
            /// </summary>
            public override void Handle_Dup( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                StackVariable variable = context.methodBody.CreateVariable( value.ReturnType );
                AppendAssignment( context, new StackVariableExpression( context.methodBody, variable, null ), value );
                context.methodBody.Push( new StackVariableExpression( context.methodBody, variable, value ) );
                context.methodBody.Push( new StackVariableExpression( context.methodBody, variable, value ) );
            }


            /// <summary>
            /// A value whose CanReorder is true is dropped with nothing emitted; otherwise it is
            /// kept as a statement so that its evaluation is not lost.
            /// </summary>
            public override void Handle_Pop( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();

                if ( !value.CanReorder )
                {
                    AppendStatement( context, value );
                }
            }


            /// <summary>
            /// Arguments are popped last to first so that arguments[i] matches parameter i, and the
            /// instance, pushed before them, is popped after. Example: with [obj, a, b] for a
            /// two-parameter instance method, b becomes arguments[1], a becomes arguments[0] and
            /// obj the instance. The node records callvirt, the tail prefix and the constrained
            /// type. A void call becomes a statement at once; any other call is pushed and only
            /// lands in a statement when it is used or spilled.
            /// </summary>
            public override void Handle_Call( Instruction instruction, InstructionContext context )
            {
                IMethod method = instruction.MethodOperand;
                Expression instance;
                Expression[] arguments = new Expression[method.ParameterCount];

                for ( int i = method.ParameterCount - 1; i >= 0; i-- )
                {
                    arguments[i] = context.methodBody.Pop();
                }

                if ( !method.IsStatic )
                {
                    instance = context.methodBody.Pop();
                }
                else
                {
                    instance = null;
                }

                MethodCallExpression methodCall = new MethodCallExpression( context.methodBody, method, instance, new ExpressionCollection( arguments ),
                                                                            method.ReturnType,
                                                                            instruction.OpCodeNumber == OpCodeNumber.Callvirt,
                                                                            ( instruction.Prefixes & InstructionPrefixes.Tail ) != 0,
                                                                            ( instruction.Prefixes & InstructionPrefixes.Constrained ) != 0 ? instruction.PrefixTypeOperand : null );

                if ( method.ReturnType.IsIntrinsic( IntrinsicType.Void ) )
                {
                    AppendStatement( context, methodCall );
                    return;
                }

                context.methodBody.Push( methodCall );
            }


            /// <summary>
            /// A value is popped only when the method's return type is not void; a void return
            /// carries a null operand.
            /// </summary>
            public override void Handle_Ret( Instruction instruction, InstructionContext context )
            {
                Expression value;

                if ( !context.methodBody.methodBody.Method.ReturnParameter.ParameterType.IsIntrinsic( IntrinsicType.Void ) )
                {
                    value = context.methodBody.Pop();
                }
                else
                {
                    value = null;
                }

                AppendStatement( context, new UnaryExpression( context.methodBody, MethodBodyElementKind.Return,
                                                               context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Void ), value ) );
            }


            /// <summary>
            /// Copies the live stack into the target's input temporaries, appends the goto and
            /// empties the stack, since nothing may follow a branch in its sequence. No cloning is
            /// needed, because the stack values are not used again on this path.
            /// </summary>
            public override void Handle_Br( Instruction instruction, InstructionContext context )
            {
                context.methodBody.AssignStackVariables( instruction.BranchTargetOperand, context.currentSequence, false );
                context.currentSequence.AppendExpression( new GotoExpression( context.methodBody, instruction.BranchTargetOperand ) );
                context.methodBody.stack.Clear();
            }


            /// <summary>
            /// The right operand is popped first because it was pushed last. Both operands are
            /// reinterpreted by sign before the stack is spilled and the conditional goto appended.
            /// Example: blt.un with two Int32 operands a and b yields "if (Convert(a, UInt32) &lt;
            /// Convert(b, UInt32)) goto target".
            /// </summary>
            private void AppendComparisonBranch( Instruction instruction, InstructionContext context, MethodBodyElementKind kind, Sign sign )
            {
                Expression right = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                Expression left = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence );
                AppendConditionalGoto( instruction.BranchTargetOperand, context,
                                       new BinaryExpression( context.methodBody, kind, context.methodBody.booleanType, left, right ) );
            }


            /// <summary>
            /// Pops right then left and reinterprets both. The result type is resultType when
            /// given, as the comparisons pass Boolean. Otherwise, for add and subtract (checked or
            /// not) with a pointer right operand, it is that pointer type; otherwise it is the left
            /// operand's type after reinterpretation. Example: div.un on Int32 operands yields a
            /// UInt32-typed node; adding an Int32 and a byte pointer yields a byte-pointer node.
            /// </summary>
            private static void PushBinary( InstructionContext context, MethodBodyElementKind kind, Sign sign = Sign.None, ITypeSignature resultType = null )
            {
                Expression right = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                Expression left = GetTransformedExpression( context, context.methodBody.Pop(), sign );

                if ( resultType == null )
                {
                    switch ( kind )
                    {
                        case MethodBodyElementKind.Add:
                        case MethodBodyElementKind.AddChecked:
                        case MethodBodyElementKind.Subtract:
                        case MethodBodyElementKind.SubtractChecked:
                            if ( right.ReturnType.IsPointer() )
                            {
                                resultType = right.ReturnType;
                            }
                            break;
                    }
                }

                context.methodBody.Push( new BinaryExpression( context.methodBody, kind, resultType ?? left.ReturnType, left, right ) );
            }


            /// <summary>
            /// The node takes the operand's type after reinterpretation: neg of a UInt32 value
            /// converts it to Int32 and yields an Int32 node.
            /// </summary>
            private static void PushUnary( InstructionContext context, MethodBodyElementKind kind, Sign sign )
            {
                Expression operand = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                context.methodBody.Push( new UnaryExpression( context.methodBody, kind, operand.ReturnType, operand ) );
            }


            /// <summary>
            /// Builds a new branch sequence under the current one and spills the stack. The branch
            /// is filled with clones of the live stack, assigned to the target's input temporaries,
            /// followed by a goto, and "if (condition) branch" is appended to the current sequence.
            /// The stack is not cleared: the fall-through path keeps it, and Initialize then
            /// assigns it to the next sequence.
            /// </summary>
            private static void AppendConditionalGoto( InstructionSequence target, InstructionContext context, Expression condition )
            {
                SyntaxInstructionSequence branchSequence = new SyntaxInstructionSequence( context.methodBody, context.currentSequence, (InstructionSequence) null );
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence );
                context.methodBody.AssignStackVariables( target, branchSequence, true );
                branchSequence.AppendExpression( new GotoExpression( context.methodBody, target ) );
                context.currentSequence.AppendExpression( new ConditionalExpression( condition, branchSequence, null ) );
            }


            /// <summary>
            /// The popped value is wrapped in a Boolean Not, so the goto runs when the value tests
            /// false.
            /// </summary>
            public override void Handle_Brfalse( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                AppendConditionalGoto( instruction.BranchTargetOperand, context,
                                       new UnaryExpression( context.methodBody, MethodBodyElementKind.Not, context.methodBody.booleanType, value ) );
            }


            /// <summary>
            /// The popped value is used as the condition unchanged, whatever its type.
            /// </summary>
            public override void Handle_Brtrue( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                AppendConditionalGoto( instruction.BranchTargetOperand, context, value );
            }


            /// <summary>
            /// beq compares the operands as they are, with no sign conversion.
            /// </summary>
            public override void Handle_Beq( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.Equal, Sign.None );
            }


            /// <summary>
            /// The signed comparisons first convert unsigned operands to the signed type of the
            /// same width.
            /// </summary>
            public override void Handle_Bge( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.GreaterThanOrEqual, Sign.Signed );
            }


            public override void Handle_Bgt( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.GreaterThan, Sign.Signed );
            }


            public override void Handle_Ble( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.LessThanOrEqual, Sign.Signed );
            }


            public override void Handle_Blt( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.LessThan, Sign.Signed );
            }


            /// <summary>
            /// The unordered forms compare as unsigned: signed integer operands are converted to
            /// the unsigned type of the same width, and other types pass unchanged.
            /// </summary>
            public override void Handle_Bne_Un( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.NotEqual, Sign.Unsigned );
            }


            public override void Handle_Bge_Un( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.GreaterThanOrEqual, Sign.Unsigned );
            }


            public override void Handle_Bgt_Un( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.GreaterThan, Sign.Unsigned );
            }


            public override void Handle_Ble_Un( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.LessThanOrEqual, Sign.Unsigned );
            }


            public override void Handle_Blt_Un( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, MethodBodyElementKind.LessThan, Sign.Unsigned );
            }


            /// <summary>
            /// Pops the selector and spills the stack. It then builds one case sequence per entry
            /// of the target table, in table order, each holding clones of the live stack assigned
            /// to that target's input temporaries and a goto. The stack stays as it is for the
            /// fall-through that Initialize links to the next sequence.
            /// </summary>
            public override void Handle_Switch( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                SyntaxInstructionSequence[] cases = new SyntaxInstructionSequence[instruction.GetSwitchTargetsOperand().Length];
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence );

                for ( int i = 0; i < cases.Length; i++ )
                {
                    SyntaxInstructionSequence caseSequence = new SyntaxInstructionSequence( context.methodBody, context.currentSequence, (InstructionSequence) null );
                    InstructionSequence target = instruction.GetSwitchTargetsOperand()[i];
                    context.methodBody.AssignStackVariables( target, caseSequence, true );
                    caseSequence.AppendExpression( new GotoExpression( context.methodBody, target ) );
                    cases[i] = caseSequence;
                }

                AppendStatement( context, new SwitchExpression( value, cases ) );
            }


            /// <summary>
            /// The loaded type comes from the opcode; CreateValueOf casts the address when it does
            /// not already point to that type.
            /// </summary>
            private void PushLoadIndirect( InstructionContext context, IntrinsicType type, Instruction instruction )
            {
                Expression address = context.methodBody.Pop();
                context.methodBody.Push( CreateValueOf( address, context.methodBody.module.Cache.GetIntrinsic( type ), instruction.Prefixes ) );
            }


            public override void Handle_Ldind_I1( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.SByte, instruction );
            }


            public override void Handle_Ldind_U1( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Byte, instruction );
            }


            public override void Handle_Ldind_I2( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Int16, instruction );
            }


            public override void Handle_Ldind_U2( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.UInt16, instruction );
            }


            public override void Handle_Ldind_I4( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Int32, instruction );
            }


            public override void Handle_Ldind_U4( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.UInt32, instruction );
            }


            public override void Handle_Ldind_I8( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Int64, instruction );
            }


            public override void Handle_Ldind_I( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.IntPtr, instruction );
            }


            public override void Handle_Ldind_R4( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Single, instruction );
            }


            public override void Handle_Ldind_R8( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Double, instruction );
            }


            /// <summary>
            /// ldind.ref names no type, so the value takes the pointer's element type. An address
            /// whose type is not a PointerTypeSignature throws ArgumentOutOfRangeException. The
            /// volatile and alignment prefixes go onto the node.
            /// </summary>
            public override void Handle_Ldind_Ref( Instruction instruction, InstructionContext context )
            {
                Expression address = context.methodBody.Pop();
                PointerTypeSignature pointerType = address.ReturnType as PointerTypeSignature;

                if ( pointerType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                Expression value = new ValueOfExpression( context.methodBody, pointerType.ElementType, address,
                                                          InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                          InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) );
                context.methodBody.Push( value );
            }


            /// <summary>
            /// The value is popped before the address because it was pushed last. The store target
            /// is the dereferenced address, typed as the pointer's element type.
            /// </summary>
            public override void Handle_Stind_Ref( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression address = context.methodBody.Pop();
                PointerTypeSignature pointerType = address.ReturnType as PointerTypeSignature;

                if ( pointerType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                Expression target = new ValueOfExpression( context.methodBody, pointerType.ElementType, address,
                                                           InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                           InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) );
                AppendAssignment( context, target, value );
            }


            /// <summary>
            /// Same shape as stind.ref, except that the value is converted to the opcode's type
            /// unless the pointer's element type, or that type's enum underlying type, already
            /// matches it. Example: stind.i1 through a byte pointer converts the value to SByte,
            /// since Byte differs from SByte; stind.i4 through a pointer to an enum backed by Int32
            /// stores the value unconverted.
            /// </summary>
            private static void AppendStoreIndirect( InstructionContext context, Instruction instruction, IntrinsicType type )
            {
                Expression value = context.methodBody.Pop();
                Expression address = context.methodBody.Pop();
                PointerTypeSignature pointerType = address.ReturnType as PointerTypeSignature;

                if ( pointerType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                Expression target = new ValueOfExpression( context.methodBody, pointerType.ElementType, address,
                                                           InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                           InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) );

                IntrinsicTypeSignature elementType = GetUnderlyingType( pointerType.ElementType );

                if ( elementType == null || elementType.IntrinsicType != type )
                {
                    value = Convert( context, value, type, false );
                }

                AppendAssignment( context, target, value );
            }


            public override void Handle_Stind_I1( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.SByte );
            }


            public override void Handle_Stind_I2( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Int16 );
            }


            public override void Handle_Stind_I4( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Int32 );
            }


            public override void Handle_Stind_I8( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Int64 );
            }


            public override void Handle_Stind_R4( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Single );
            }


            public override void Handle_Stind_R8( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Double );
            }


            /// <summary>
            /// Signed operations convert unsigned operands to the signed type of the same width:
            /// adding two UInt32 values gives Convert(a, Int32) + Convert(b, Int32), typed Int32.
            /// </summary>
            public override void Handle_Add( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Add, Sign.Signed, null );
            }


            public override void Handle_Sub( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Subtract, Sign.Signed, null );
            }


            public override void Handle_Mul( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Multiply, Sign.Signed, null );
            }


            public override void Handle_Div( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Divide, Sign.Signed, null );
            }


            /// <summary>
            /// Both operands are read as unsigned: Int32 operands become UInt32, and the node is
            /// typed UInt32.
            /// </summary>
            public override void Handle_Div_Un( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Divide, Sign.Unsigned, null );
            }


            public override void Handle_Rem( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Modulo, Sign.Signed, null );
            }


            public override void Handle_Rem_Un( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Modulo, Sign.Unsigned, null );
            }


            /// <summary>
            /// The bitwise operations take their operands as they are, and the node is typed as the
            /// left operand.
            /// </summary>
            public override void Handle_And( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.And, Sign.None, null );
            }


            public override void Handle_Or( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Or, Sign.None, null );
            }


            public override void Handle_Xor( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.ExclusiveOr, Sign.None, null );
            }


            public override void Handle_Shl( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.LeftShift, Sign.None, null );
            }


            /// <summary>
            /// The shift count is reinterpreted along with the value, because PushBinary converts
            /// both operands.
            /// </summary>
            public override void Handle_Shr( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.RightShift, Sign.Signed, null );
            }


            /// <summary>
            /// An Int32 value and count both become UInt32, so the node is typed UInt32.
            /// </summary>
            public override void Handle_Shr_Un( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.RightShift, Sign.Unsigned, null );
            }


            public override void Handle_Neg( Instruction instruction, InstructionContext context )
            {
                PushUnary( context, MethodBodyElementKind.Negate, Sign.Signed );
            }


            public override void Handle_Not( Instruction instruction, InstructionContext context )
            {
                PushUnary( context, MethodBodyElementKind.Not, Sign.None );
            }


            /// <summary>
            /// Reinterprets the popped value by sign, then wraps it in one conversion node, which
            /// is checked when checkOverflow is set. Example: conv.ovf.u1.un on an Int32 x pushes
            /// ConvertChecked(Convert(x, UInt32), Byte).
            /// </summary>
            private void PushConversion( InstructionContext context, IntrinsicType type, Sign sign = Sign.None, bool checkOverflow = false )
            {
                Expression value = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                context.methodBody.Push( Convert( context, value, type, checkOverflow ) );
            }


            /// <summary>
            /// The plain conversions take the operand unchanged and wrap it in an unchecked
            /// conversion.
            /// </summary>
            public override void Handle_Conv_I1( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.SByte, Sign.None, false );
            }


            public override void Handle_Conv_I2( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int16, Sign.None, false );
            }


            public override void Handle_Conv_I4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int32, Sign.None, false );
            }


            public override void Handle_Conv_I8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int64, Sign.None, false );
            }


            public override void Handle_Conv_R4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Single, Sign.None, false );
            }


            public override void Handle_Conv_R8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Double, Sign.None, false );
            }


            public override void Handle_Conv_U4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt32, Sign.None, false );
            }


            public override void Handle_Conv_U8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt64, Sign.None, false );
            }


            /// <summary>
            /// Shares Handle_Call; the opcode number sets the node's virtual-call flag.
            /// </summary>
            public override void Handle_Callvirt( Instruction instruction, InstructionContext context )
            {
                this.Handle_Call( instruction, context );
            }


            /// <summary>
            /// The source is popped before the destination because it was pushed last. Both
            /// addresses are dereferenced as the operand type, and the copy becomes the statement
            /// *destination = *source.
            /// </summary>
            public override void Handle_Cpobj( Instruction instruction, InstructionContext context )
            {
                Expression source = context.methodBody.Pop();
                Expression destination = context.methodBody.Pop();
                AppendAssignment( context, CreateValueOf( destination, instruction.TypeOperand, instruction.Prefixes ),
                                  CreateValueOf( source, instruction.TypeOperand, instruction.Prefixes ) );
            }


            /// <summary>
            /// Pushes a dereference of the popped address, typed as the operand type.
            /// </summary>
            public override void Handle_Ldobj( Instruction instruction, InstructionContext context )
            {
                Expression address = context.methodBody.Pop();
                context.methodBody.Push( CreateValueOf( address, instruction.TypeOperand, instruction.Prefixes ) );
            }


            /// <summary>
            /// Stores the operand's string as a String-typed constant.
            /// </summary>
            public override void Handle_Ldstr( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.String ),
                                                                 instruction.StringOperand.ToString() ) );
            }


            /// <summary>
            /// Arguments are popped last to first, as in Handle_Call. There is no instance to pop,
            /// and the new object is pushed rather than appended.
            /// </summary>
            public override void Handle_Newobj( Instruction instruction, InstructionContext context )
            {
                IMethod constructor = instruction.MethodOperand;
                Expression[] arguments = new Expression[constructor.ParameterCount];

                for ( int i = constructor.ParameterCount - 1; i >= 0; i-- )
                {
                    arguments[i] = context.methodBody.Pop();
                }

                NewObjectExpression newObject = new NewObjectExpression( context.methodBody, constructor, new ExpressionCollection( arguments ) );
                context.methodBody.Push( newObject );
            }


            /// <summary>
            /// The node is typed as the target type, so later operations see the cast's type.
            /// </summary>
            public override void Handle_Castclass( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.Cast, instruction.TypeOperand, value ) );
            }


            public override void Handle_Isinst( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.IsInstance, instruction.TypeOperand, value ) );
            }


            public override void Handle_Conv_R_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Single, Sign.Unsigned, false );
            }


            /// <summary>
            /// The node is typed as the operand type.
            /// </summary>
            public override void Handle_Unbox( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.Unbox, instruction.TypeOperand, value ) );
            }


            /// <summary>
            /// Appended as a statement; Initialize then ends the sequence with no fall-through.
            /// </summary>
            public override void Handle_Throw( Instruction instruction, InstructionContext context )
            {
                Expression exception = context.methodBody.Pop();
                AppendStatement( context, new UnaryExpression( context.methodBody, MethodBodyElementKind.Throw,
                                                               context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Void ), exception ) );
            }


            /// <summary>
            /// The popped instance becomes the field's owner; the volatile and alignment prefixes
            /// go onto the node.
            /// </summary>
            public override void Handle_Ldfld( Instruction instruction, InstructionContext context )
            {
                Expression instance = context.methodBody.Pop();
                context.methodBody.Push( new FieldExpression( context.methodBody, instruction.FieldOperand, instance,
                                                              InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                              InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) ) );
            }


            /// <summary>
            /// The address is a managed pointer to the field type. The inner field node gets no
            /// volatile or alignment flags; only the readonly prefix goes onto the address node.
            /// </summary>
            public override void Handle_Ldflda( Instruction instruction, InstructionContext context )
            {
                Expression instance = context.methodBody.Pop();
                context.methodBody.Push( new AddressOfExpression( context.methodBody, new PointerTypeSignature( instruction.FieldOperand.FieldType, true ),
                                                                  new FieldExpression( context.methodBody, instruction.FieldOperand, instance, false, default( AddressAlignment ) ),
                                                                  InstructionPrefixExtensions.IsReadOnly( instruction.Prefixes ) ) );
            }


            /// <summary>
            /// The value is popped before the instance because it was pushed last.
            /// </summary>
            public override void Handle_Stfld( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression instance = context.methodBody.Pop();
                AppendAssignment( context, new FieldExpression( context.methodBody, instruction.FieldOperand, instance,
                                                                InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                                InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) ), value );
            }


            /// <summary>
            /// A null instance marks the field access as static.
            /// </summary>
            public override void Handle_Ldsfld( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new FieldExpression( context.methodBody, instruction.FieldOperand, null,
                                                              InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                              InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) ) );
            }


            public override void Handle_Ldsflda( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new AddressOfExpression( context.methodBody, new PointerTypeSignature( instruction.FieldOperand.FieldType, true ),
                                                                  new FieldExpression( context.methodBody, instruction.FieldOperand, null, false, default( AddressAlignment ) ),
                                                                  InstructionPrefixExtensions.IsReadOnly( instruction.Prefixes ) ) );
            }


            /// <summary>
            /// Static store: only the value is popped, and the field node has a null instance.
            /// </summary>
            public override void Handle_Stsfld( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                AppendAssignment( context, new FieldExpression( context.methodBody, instruction.FieldOperand, null,
                                                                InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                                InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) ), value );
            }


            /// <summary>
            /// The value is popped before the address; the target is the address dereferenced as
            /// the operand type.
            /// </summary>
            public override void Handle_Stobj( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression address = context.methodBody.Pop();
                AppendAssignment( context, CreateValueOf( address, instruction.TypeOperand, instruction.Prefixes ), value );
            }


            /// <summary>
            /// Builds a dereference typed as type. After modifiers are stripped, the address must
            /// be a pointer (managed or not) or a native integer, IntPtr or UIntPtr, which counts
            /// as unmanaged; any other type throws ArgumentOutOfRangeException. When the address is
            /// not a pointer, or its element type is not assignable to type, it is cast to a
            /// pointer to type with the same managed-ness. Example: ldind.i4 on an IntPtr address
            /// gives ValueOf(Cast(address, unmanaged Int32 pointer)); on a managed Int32 pointer no
            /// cast is added.
            /// </summary>
            private static Expression CreateValueOf( Expression address, ITypeSignature type, InstructionPrefixes prefixes )
            {
                ITypeSignature addressType = address.ReturnType.GetNakedType( TypeNakingOptions.IgnoreModifiers );
                PointerTypeSignature pointerType = addressType as PointerTypeSignature;
                bool isManaged;

                if ( pointerType != null )
                {
                    isManaged = pointerType.IsManaged;
                }
                else
                {
                    IntrinsicTypeSignature intrinsicType = addressType as IntrinsicTypeSignature;

                    if ( intrinsicType == null ||
                         ( intrinsicType.IntrinsicType != IntrinsicType.IntPtr && intrinsicType.IntrinsicType != IntrinsicType.UIntPtr ) )
                    {
                        throw new ArgumentOutOfRangeException();
                    }

                    isManaged = false;
                }

                if ( pointerType == null || !TypeSignatureExtensions.IsAssignableTo( pointerType.ElementType, type ) )
                {
                    address = new UnaryExpression( address.ParentMethodBody, MethodBodyElementKind.Cast, new PointerTypeSignature( type, isManaged ), address );
                }

                return new ValueOfExpression( address.ParentMethodBody, type, address,
                                              InstructionPrefixExtensions.IsVolatile( prefixes ),
                                              InstructionPrefixExtensions.GetAddressAlignment( prefixes ) );
            }


            /// <summary>
            /// The checked conversions from an unsigned source read the operand as unsigned first:
            /// conv.ovf.i4.un on an Int32 x pushes ConvertChecked(Convert(x, UInt32), Int32).
            /// </summary>
            public override void Handle_Conv_Ovf_I1_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.SByte, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_I2_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int16, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_I4_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int32, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_I8_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int64, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_U1_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Byte, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_U2_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt16, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_U4_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt32, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_U8_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt64, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_I_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.IntPtr, Sign.Unsigned, true );
            }


            public override void Handle_Conv_Ovf_U_Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UIntPtr, Sign.Unsigned, true );
            }


            /// <summary>
            /// The node is typed as the operand type.
            /// </summary>
            public override void Handle_Box( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.Box, instruction.TypeOperand, value ) );
            }


            /// <summary>
            /// The node takes the popped length and uses the operand as the element type.
            /// </summary>
            public override void Handle_Newarr( Instruction instruction, InstructionContext context )
            {
                Expression length = context.methodBody.Pop();
                context.methodBody.Push( new NewArrayExpression( length, instruction.TypeOperand ) );
            }


            /// <summary>
            /// The length node is typed Int32.
            /// </summary>
            public override void Handle_Ldlen( Instruction instruction, InstructionContext context )
            {
                Expression array = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.ArrayLength,
                                                              context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Int32 ), array ) );
            }


            /// <summary>
            /// The index is popped before the array because it was pushed last. The array's type,
            /// stripped of modifiers, must be an ArrayTypeSignature, or ArgumentOutOfRangeException
            /// is thrown. The pushed address points to the element node, typed as the array's
            /// element type, and carries the readonly prefix.
            /// </summary>
            public override void Handle_Ldelema( Instruction instruction, InstructionContext context )
            {
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                ArrayTypeSignature arrayType = array.ReturnType.GetNakedType( TypeNakingOptions.IgnoreModifiers ) as ArrayTypeSignature;

                if ( arrayType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                context.methodBody.Push( CreateAddressOf( instruction, new BinaryExpression( context.methodBody, MethodBodyElementKind.ArrayElement, arrayType.ElementType, array, index ) ) );
            }


            /// <summary>
            /// The element type comes from the array's signature, not from the opcode, so every
            /// typed ldelem form shares this method: ldelem.i1 on a byte array yields a Byte-typed
            /// element. A non-array operand throws ArgumentOutOfRangeException.
            /// </summary>
            private static void PushArrayElement( InstructionContext context )
            {
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                ArrayTypeSignature arrayType = array.ReturnType.GetNakedType( TypeNakingOptions.IgnoreModifiers ) as ArrayTypeSignature;

                if ( arrayType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                context.methodBody.Push( new BinaryExpression( context.methodBody, MethodBodyElementKind.ArrayElement, arrayType.ElementType, array, index ) );
            }


            public override void Handle_Ldelem_I1( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_U1( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_I2( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_U2( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_I4( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_U4( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_I8( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_I( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_R4( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_R8( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void Handle_Ldelem_Ref( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            /// <summary>
            /// Value, index and array are popped in reverse push order. The value is stored into
            /// the element without conversion, and a non-array operand throws
            /// ArgumentOutOfRangeException.
            /// </summary>
            private static void AppendArrayElementStore( InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                ArrayTypeSignature arrayType = array.ReturnType.GetNakedType( TypeNakingOptions.IgnoreModifiers ) as ArrayTypeSignature;

                if ( arrayType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                AppendAssignment( context, new BinaryExpression( context.methodBody, MethodBodyElementKind.ArrayElement, arrayType.ElementType, array, index ), value );
            }


            public override void Handle_Stelem_I( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void Handle_Stelem_I1( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void Handle_Stelem_I2( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void Handle_Stelem_I4( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void Handle_Stelem_I8( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void Handle_Stelem_R4( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void Handle_Stelem_R8( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void Handle_Stelem_Ref( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            /// <summary>
            /// The element is typed by the instruction's type operand, and the array's type is not
            /// checked.
            /// </summary>
            public override void Handle_Ldelem( Instruction instruction, InstructionContext context )
            {
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                context.methodBody.Push( new BinaryExpression( context.methodBody, MethodBodyElementKind.ArrayElement, instruction.TypeOperand, array, index ) );
            }


            /// <summary>
            /// Value, index and array are popped in reverse push order, and the element is typed by
            /// the type operand.
            /// </summary>
            public override void Handle_Stelem( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                AppendAssignment( context, new BinaryExpression( context.methodBody, MethodBodyElementKind.ArrayElement, instruction.TypeOperand, array, index ), value );
            }


            /// <summary>
            /// Produces the same Unbox node kind as unbox, typed as the operand type.
            /// </summary>
            public override void Handle_Unbox_Any( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.Unbox, instruction.TypeOperand, value ) );
            }


            /// <summary>
            /// The checked conversions from a signed source first convert unsigned operands to the
            /// signed type of the same width.
            /// </summary>
            public override void Handle_Conv_Ovf_I1( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.SByte, Sign.Signed, true );
            }


            public override void Handle_Conv_Ovf_U1( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Byte, Sign.Signed, true );
            }


            public override void Handle_Conv_Ovf_I2( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int16, Sign.Signed, true );
            }


            public override void Handle_Conv_Ovf_U2( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt16, Sign.Signed, true );
            }


            public override void Handle_Conv_Ovf_I4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int32, Sign.Signed, true );
            }


            public override void Handle_Conv_Ovf_U4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt32, Sign.Signed, true );
            }


            public override void Handle_Conv_Ovf_I8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int64, Sign.Signed, true );
            }


            public override void Handle_Conv_Ovf_U8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt64, Sign.Signed, true );
            }


            /// <summary>
            /// The node is typed as the operand type.
            /// </summary>
            public override void Handle_Refanyval( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.RefAnyValue, instruction.TypeOperand, value ) );
            }


            /// <summary>
            /// Keeps the operand's type.
            /// </summary>
            public override void Handle_Ckfinite( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.CheckFinite, value.ReturnType, value ) );
            }


            /// <summary>
            /// The node is typed TypedReference.
            /// </summary>
            public override void Handle_Mkrefany( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.MakeRefAny,
                                                              context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.TypedReference ), value ) );
            }


            /// <summary>
            /// The operand is cast to MetadataDeclaration, and the node is typed IntPtr.
            /// </summary>
            public override void Handle_Ldtoken( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new MetadataExpression( context.methodBody, (MetadataDeclaration) instruction.Operand, MethodBodyElementKind.Token,
                                                                 context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ) ) );
            }


            public override void Handle_Conv_U2( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt16, Sign.None, false );
            }


            public override void Handle_Conv_U1( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Byte, Sign.None, false );
            }


            /// <summary>
            /// Native-int conversion, unchecked and with the operand unchanged.
            /// </summary>
            public override void Handle_Conv_I( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.IntPtr, Sign.None, false );
            }


            /// <summary>
            /// The operand is read as signed before the checked conversion to IntPtr.
            /// </summary>
            public override void Handle_Conv_Ovf_I( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.IntPtr, Sign.Signed, true );
            }


            public override void Handle_Conv_Ovf_U( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UIntPtr, Sign.Signed, true );
            }


            /// <summary>
            /// Checked addition; the _Un form below uses the same node kind and differs only by
            /// reading the operands as unsigned.
            /// </summary>
            public override void Handle_Add_Ovf( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.AddChecked, Sign.Signed, null );
            }


            public override void Handle_Add_Ovf_Un( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.AddChecked, Sign.Unsigned, null );
            }


            public override void Handle_Mul_Ovf( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.MultiplyChecked, Sign.Signed, null );
            }


            public override void Handle_Mul_Ovf_Un( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.MultiplyChecked, Sign.Unsigned, null );
            }


            public override void Handle_Sub_Ovf( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.SubtractChecked, Sign.Signed, null );
            }


            public override void Handle_Sub_Ovf_Un( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.SubtractChecked, Sign.Unsigned, null );
            }


            /// <summary>
            /// Adds no node; what follows endfinally is decided by Initialize's flow handling
            /// alone.
            /// </summary>
            public override void Handle_Endfinally( Instruction instruction, InstructionContext context )
            {
            }


            /// <summary>
            /// Same as br: the live stack goes into the target's input temporaries, a goto is
            /// appended and the stack is emptied.
            /// </summary>
            public override void Handle_Leave( Instruction instruction, InstructionContext context )
            {
                this.Handle_Br( instruction, context );
            }


            public override void Handle_Leave_S( Instruction instruction, InstructionContext context )
            {
            }


            public override void Handle_Stind_I( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.IntPtr );
            }


            /// <summary>
            /// Unsigned native-int conversion, unchecked and with the operand unchanged.
            /// </summary>
            public override void Handle_Conv_U( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UIntPtr, Sign.None, false );
            }


            /// <summary>
            /// The node is typed IntPtr.
            /// </summary>
            public override void Handle_Arglist( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ZeroaryExpression( context.methodBody, MethodBodyElementKind.ArgumentList,
                                                                context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ) ) );
            }


            /// <summary>
            /// The comparisons push a Boolean-typed node; ceq compares the operands as they are.
            /// </summary>
            public override void Handle_Ceq( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.Equal, Sign.None, context.methodBody.booleanType );
            }


            public override void Handle_Cgt( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.GreaterThan, Sign.Signed, context.methodBody.booleanType );
            }


            /// <summary>
            /// Int32 operands become UInt32 before the comparison.
            /// </summary>
            public override void Handle_Cgt_Un( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.GreaterThan, Sign.Unsigned, context.methodBody.booleanType );
            }


            public override void Handle_Clt( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.LessThan, Sign.Signed, context.methodBody.booleanType );
            }


            public override void Handle_Clt_Un( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, MethodBodyElementKind.LessThan, Sign.Unsigned, context.methodBody.booleanType );
            }


            /// <summary>
            /// No instance is popped; ldvirtftn below pops one.
            /// </summary>
            public override void Handle_Ldftn( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new MethodPointerExpression( context.methodBody, instruction.MethodOperand, null ) );
            }


            /// <summary>
            /// The popped instance is kept on the node alongside the method.
            /// </summary>
            public override void Handle_Ldvirtftn( Instruction instruction, InstructionContext context )
            {
                Expression instance = context.methodBody.Pop();
                context.methodBody.Push( new MethodPointerExpression( context.methodBody, instruction.MethodOperand, instance ) );
            }


            /// <summary>
            /// The popped size becomes the operand, and the result is typed IntPtr.
            /// </summary>
            public override void Handle_Localloc( Instruction instruction, InstructionContext context )
            {
                Expression size = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.LocalAllocate,
                                                              context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ), size ) );
            }


            public override void Handle_Endfilter( Instruction instruction, InstructionContext context )
            {
            }


            /// <summary>
            /// Appends *address = default(T), where T is the type operand, used both as the
            /// dereference type and as the DefaultValue node's type.
            /// </summary>
            public override void Handle_Initobj( Instruction instruction, InstructionContext context )
            {
                Expression address = context.methodBody.Pop();
                AppendAssignment( context, CreateValueOf( address, instruction.TypeOperand, instruction.Prefixes ),
                                  new MetadataExpression( context.methodBody, (MetadataDeclaration) instruction.TypeOperand, MethodBodyElementKind.DefaultValue,
                                                          instruction.TypeOperand ) );
            }


            /// <summary>
            /// Size, source and destination are popped in reverse push order; the copy is appended
            /// as a statement after spilling.
            /// </summary>
            public override void Handle_Cpblk( Instruction instruction, InstructionContext context )
            {
                Expression size = context.methodBody.Pop();
                Expression source = context.methodBody.Pop();
                Expression destination = context.methodBody.Pop();
                AppendStatement( context, new CopyBufferExpression( source, destination, size,
                                                                    InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                                    InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) ) );
            }


            public override void Handle_Initblk( Instruction instruction, InstructionContext context )
            {
                Expression size = context.methodBody.Pop();
                Expression value = context.methodBody.Pop();
                Expression destination = context.methodBody.Pop();
                AppendStatement( context, new InitBufferExpression( destination, size,
                                                                    InstructionPrefixExtensions.IsVolatile( instruction.Prefixes ),
                                                                    InstructionPrefixExtensions.GetAddressAlignment( instruction.Prefixes ) ) );
            }


            /// <summary>
            /// A Throw node with a null operand stands for rethrow, unlike throw, which carries the
            /// popped exception.
            /// </summary>
            public override void Handle_Rethrow( Instruction instruction, InstructionContext context )
            {
                AppendStatement( context, new UnaryExpression( context.methodBody, MethodBodyElementKind.Throw,
                                                               context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Void ), null ) );
            }


            /// <summary>
            /// The node is typed Int32.
            /// </summary>
            public override void Handle_Sizeof( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new MetadataExpression( context.methodBody, (MetadataDeclaration) instruction.TypeOperand, MethodBodyElementKind.SizeOf,
                                                                 context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Int32 ) ) );
            }


            /// <summary>
            /// The node is typed IntPtr.
            /// </summary>
            public override void Handle_Refanytype( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, MethodBodyElementKind.RefAnyType,
                                                              context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ), value ) );
            }


            /// <summary>
            /// Always adds one conversion node, even when the value already has the target type;
            /// checkOverflow selects ConvertChecked.
            /// </summary>
            private static Expression Convert( InstructionContext context, Expression value, IntrinsicType type, bool checkOverflow = false )
            {
                return new UnaryExpression( context.methodBody, checkOverflow ? MethodBodyElementKind.ConvertChecked : MethodBodyElementKind.Convert,
                                            context.methodBody.module.Cache.GetIntrinsic( type ), value );
            }


            /// <summary>
            /// Any Sign value other than the three handled throws ArgumentOutOfRangeException.
            /// </summary>
            private static Expression GetTransformedExpression( InstructionContext context, Expression argument, Sign sign )
            {
                switch ( sign )
                {
                    case Sign.None:
                        return argument;

                    case Sign.Signed:
                        return ToSigned( context, argument );

                    case Sign.Unsigned:
                        return ToUnsigned( context, argument );

                    default:
                        throw new ArgumentOutOfRangeException( "sign" );
                }
            }


            /// <summary>
            /// Converts unsigned integer kinds to the signed kind of the same width. Everything
            /// else is returned unchanged: signed kinds, Boolean, floating-point kinds, and types
            /// with no intrinsic or enum underlying type. Enums go by their underlying type: an
            /// enum backed by UInt32 becomes Convert(value, Int32).
            /// </summary>
            private static Expression ToSigned( InstructionContext context, Expression argument )
            {
                IntrinsicTypeSignature type = GetUnderlyingType( argument.ReturnType );

                if ( type != null )
                {
                    switch ( type.IntrinsicType )
                    {
                        case IntrinsicType.Boolean:
                        case IntrinsicType.SByte:
                        case IntrinsicType.Int16:
                        case IntrinsicType.Int32:
                        case IntrinsicType.Int64:
                        case IntrinsicType.Single:
                        case IntrinsicType.Double:
                        case IntrinsicType.IntPtr:
                        case IntrinsicType.NativeReal:
                            return argument;

                        case IntrinsicType.Byte:
                            return Convert( context, argument, IntrinsicType.SByte );

                        case IntrinsicType.UInt16:
                            return Convert( context, argument, IntrinsicType.Int16 );

                        case IntrinsicType.UInt32:
                            return Convert( context, argument, IntrinsicType.Int32 );

                        case IntrinsicType.UInt64:
                            return Convert( context, argument, IntrinsicType.Int64 );

                        case IntrinsicType.UIntPtr:
                            return Convert( context, argument, IntrinsicType.IntPtr );

                        default:
                            return argument;
                    }
                }
                else
                {
                    // Assume user known what he does.
                    return argument;
                }
            }


            /// <summary>
            /// Strips modifiers, then returns the intrinsic itself, or an enum's underlying
            /// intrinsic, or null for any other type.
            /// </summary>
            private static IntrinsicTypeSignature GetUnderlyingType( ITypeSignature typeSignature )
            {
                ITypeSignature naked = typeSignature.GetNakedType( TypeNakingOptions.IgnoreModifiers );


                IntrinsicTypeSignature intrinsicType = naked as IntrinsicTypeSignature;

                if ( intrinsicType != null )
                    return intrinsicType;

                IType type = naked as IType;

                return type == null || !naked.IsEnum() ? null : EnumHelper.GetUnderlyingType( type );
            }


            /// <summary>
            /// Mirror of ToSigned: signed integer kinds become the unsigned kind of the same width,
            /// so IntPtr becomes UIntPtr. Unsigned kinds, Boolean and everything else,
            /// floating-point included, pass unchanged.
            /// </summary>
            private static Expression ToUnsigned( InstructionContext context, Expression argument )
            {
                IntrinsicTypeSignature type = GetUnderlyingType( argument.ReturnType );

                if ( type != null )
                {
                    switch ( type.IntrinsicType )
                    {
                        case IntrinsicType.Int16:
                            return Convert( context, argument, IntrinsicType.UInt16 );

                        case IntrinsicType.Int32:
                            return Convert( context, argument, IntrinsicType.UInt32 );

                        case IntrinsicType.Int64:
                            return Convert( context, argument, IntrinsicType.UInt64 );

                        case IntrinsicType.IntPtr:
                            return Convert( context, argument, IntrinsicType.UIntPtr );
                        case IntrinsicType.SByte:
                            return Convert( context, argument, IntrinsicType.Byte );

                        case IntrinsicType.Boolean:
                        case IntrinsicType.Byte:
                        case IntrinsicType.UInt16:
                        case IntrinsicType.UInt32:
                        case IntrinsicType.UInt64:
                        case IntrinsicType.UIntPtr:
                            return argument;
                        default:
                            return argument;
                    }
                }
                else
                {
                    // Assume user known what he does.
                    return argument;
                }
            }
        }


        /// <summary>
        /// How the operands of an operator that exists in a signed and an unsigned form are to be read.
        /// </summary>
        private enum Sign
        {
            /// <summary>
            /// None leaves operands as they are; Signed and Unsigned convert each integer operand
            /// to the same-width type of that signedness.
            /// </summary>
            None,
            Signed,
            Unsigned
        }


        /// <summary>
        /// Per-sequence state handed to every handler; Initialize makes a new one for each sequence
        /// it translates.
        /// </summary>
        private struct InstructionContext
        {
            /// <summary>
            /// Slot 0 holds this, or null for a static method, and parameter i is in slot i + 1.
            /// </summary>
            public readonly Expression[] arguments;
            public readonly SyntaxMethodBody methodBody;
            /// <summary>
            /// The sequence that receives the statements for the instruction being translated.
            /// </summary>
            public readonly SyntaxInstructionSequence currentSequence;


            public InstructionContext( SyntaxMethodBody methodBody, SyntaxInstructionSequence syntaxInstructionSequence,
                                       Expression[] parameters )
            {
                this.methodBody = methodBody;
                this.currentSequence = syntaxInstructionSequence;
                this.arguments = parameters;
            }
        }
    }
}

using System;
using System.Reflection;
using System.Reflection.Emit;
using PostSharp.Reflection.Syntax;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    public sealed partial class SyntaxMethodBody
    {
        private sealed partial class InstructionTranslator : InstructionDispatcher<InstructionContext>
        {
            public override void VisitNop( Instruction instruction, InstructionContext context )
            {
            }


            public override void VisitLdarg( Instruction instruction, InstructionContext context, int index )
            {
                context.methodBody.Push( GetArgument( context, index ) );
            }


            private static Expression GetArgument( InstructionContext context, int index )
            {
                MethodDefDeclaration method = context.methodBody.methodBody.Method;

                if ( method.IsStatic )
                {
                    index++;
                }

                return context.arguments[index].CloneForReorder();
            }


            public override void VisitLdloc( Instruction instruction, InstructionContext context, int index )
            {
                context.methodBody.Push( GetLocalVariable( instruction, context, index ) );
            }


            private static LocalVariableExpression GetLocalVariable( Instruction instruction, InstructionContext context, int index )
            {
                LocalVariableSymbol symbol = instruction.GetLocalVariableSymbol( index );
                return new LocalVariableExpression( context.methodBody, symbol, context.currentSequence.GetLocalVariableExpression( symbol ) );
            }


            public override void VisitStloc( Instruction instruction, InstructionContext context, int index )
            {
                Expression value = context.methodBody.Pop();
                AppendAssignment( context, GetLocalVariable( instruction, context, index ), value );
            }


            private static void AppendStatement( InstructionContext context, Expression expression )
            {
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence );
                context.currentSequence.AppendExpression( expression );
            }


            private static void AppendAssignment( InstructionContext context, Expression target, Expression value )
            {
                AppendStatement( context, new BinaryExpression( context.methodBody, SyntaxElementKind.Assignment,
                                                                context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Void ), target, value ) );

                ILocalVariableExpression localVariableExpression = target as ILocalVariableExpression;

                if ( localVariableExpression != null )
                {
                    context.currentSequence.SetLocalVariableExpression( localVariableExpression.LocalVariable, value );
                }
            }


            public override void VisitLdarga( Instruction instruction, InstructionContext context, int index )
            {
                Expression argument = GetArgument( context, index );
                context.methodBody.Push( CreateAddressOf( instruction, argument ) );
            }


            private static UnaryExpression CreateAddressOf( Instruction instruction, Expression expression )
            {
                return new AddressOfExpression( expression.GetMethodBody(), new PointerTypeSignature( expression.ReturnType, true ), expression,
                                                InstructionPrefixExtensions.IsReadOnly( instruction.InstructionPrefixes ) );
            }


            public override void VisitStarg( Instruction instruction, InstructionContext context, int index )
            {
                Expression value = context.methodBody.Pop();
                AppendAssignment( context, GetArgument( context, index ), value );
            }


            public override void VisitLdloca( Instruction instruction, InstructionContext context, int index )
            {
                Expression localVariable = GetLocalVariable( instruction, context, index );
                context.methodBody.Push( CreateAddressOf( instruction, localVariable ) );
            }


            public override void VisitLdnull( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( context.methodBody.nullExpression.CloneForReorder() );
            }


            public override void VisitLdcI4( Instruction instruction, InstructionContext context, int value )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Int32 ), value ) );
            }


            public override void VisitLdcI8( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Int64 ), instruction.Int64Operand ) );
            }


            public override void VisitLdcR4( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Single ), instruction.SingleOperand ) );
            }


            public override void VisitLdcR8( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Double ), instruction.DoubleOperand ) );
            }


            public override void VisitDup( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                StackVariable variable = context.methodBody.CreateVariable( value.ReturnType );
                AppendAssignment( context, new StackVariableExpression( context.methodBody, variable, null ), value );
                context.methodBody.Push( new StackVariableExpression( context.methodBody, variable, value ) );
                context.methodBody.Push( new StackVariableExpression( context.methodBody, variable, value ) );
            }


            public override void VisitPop( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();

                if ( !value.CanReorder )
                {
                    AppendStatement( context, value );
                }
            }


            public override void VisitCall( Instruction instruction, InstructionContext context )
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
                                                                            ( instruction.InstructionPrefixes & InstructionPrefixes.Tail ) != 0,
                                                                            instruction.ConstrainedType );

                if ( IntrinsicTypeSignature.Is( method.ReturnType, IntrinsicType.Void ) )
                {
                    AppendStatement( context, methodCall );
                    return;
                }

                context.methodBody.Push( methodCall );
            }


            public override void VisitRet( Instruction instruction, InstructionContext context )
            {
                Expression value;

                if ( !IntrinsicTypeSignature.Is( context.methodBody.methodBody.Method.ReturnParameter.ParameterType, IntrinsicType.Void ) )
                {
                    value = context.methodBody.Pop();
                }
                else
                {
                    value = null;
                }

                AppendStatement( context, new UnaryExpression( context.methodBody, SyntaxElementKind.Return,
                                                               context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Void ), value ) );
            }


            public override void VisitBr( Instruction instruction, InstructionContext context )
            {
                context.methodBody.AssignStackVariables( instruction.BranchTargetOperand, context.currentSequence, false );
                context.currentSequence.AppendExpression( new GotoExpression( context.methodBody, instruction.BranchTargetOperand ) );
                context.methodBody.stack.Clear();
            }


            private void AppendComparisonBranch( Instruction instruction, InstructionContext context, SyntaxElementKind kind, Sign sign )
            {
                Expression right = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                Expression left = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence );
                AppendConditionalGoto( instruction.BranchTargetOperand, context,
                                       new BinaryExpression( context.methodBody, kind, context.methodBody.booleanType, left, right ) );
            }


            private static void PushBinary( InstructionContext context, SyntaxElementKind kind, Sign sign = Sign.None, ITypeSignature resultType = null )
            {
                Expression right = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                Expression left = GetTransformedExpression( context, context.methodBody.Pop(), sign );

                if ( resultType == null )
                {
                    switch ( kind )
                    {
                        case SyntaxElementKind.Add:
                        case SyntaxElementKind.AddChecked:
                        case SyntaxElementKind.Subtract:
                        case SyntaxElementKind.SubtractChecked:
                            if ( right.ReturnType.BelongsToClassification( TypeClassifications.Pointer ) )
                            {
                                resultType = right.ReturnType;
                            }
                            break;
                    }
                }

                context.methodBody.Push( new BinaryExpression( context.methodBody, kind, resultType ?? left.ReturnType, left, right ) );
            }


            private static void PushUnary( InstructionContext context, SyntaxElementKind kind, Sign sign )
            {
                Expression operand = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                context.methodBody.Push( new UnaryExpression( context.methodBody, kind, operand.ReturnType, operand ) );
            }


            private static void AppendConditionalGoto( InstructionSequence target, InstructionContext context, Expression condition )
            {
                SyntaxInstructionSequence branchSequence = new SyntaxInstructionSequence( context.methodBody, context.currentSequence, (InstructionSequence) null );
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence );
                context.methodBody.AssignStackVariables( target, branchSequence, true );
                branchSequence.AppendExpression( new GotoExpression( context.methodBody, target ) );
                context.currentSequence.AppendExpression( new ConditionalExpression( condition, branchSequence, null ) );
            }


            public override void VisitBrfalse( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                AppendConditionalGoto( instruction.BranchTargetOperand, context,
                                       new UnaryExpression( context.methodBody, SyntaxElementKind.Not, context.methodBody.booleanType, value ) );
            }


            public override void VisitBrtrue( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                AppendConditionalGoto( instruction.BranchTargetOperand, context, value );
            }


            public override void VisitBeq( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.Equal, Sign.None );
            }


            public override void VisitBge( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.GreaterThanOrEqual, Sign.Signed );
            }


            public override void VisitBgt( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.GreaterThan, Sign.Signed );
            }


            public override void VisitBle( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.LessThanOrEqual, Sign.Signed );
            }


            public override void VisitBlt( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.LessThan, Sign.Signed );
            }


            public override void VisitBneUn( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.NotEqual, Sign.Unsigned );
            }


            public override void VisitBgeUn( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.GreaterThanOrEqual, Sign.Unsigned );
            }


            public override void VisitBgtUn( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.GreaterThan, Sign.Unsigned );
            }


            public override void VisitBleUn( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.LessThanOrEqual, Sign.Unsigned );
            }


            public override void VisitBltUn( Instruction instruction, InstructionContext context )
            {
                this.AppendComparisonBranch( instruction, context, SyntaxElementKind.LessThan, Sign.Unsigned );
            }


            public override void VisitSwitch( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                SyntaxInstructionSequence[] cases = new SyntaxInstructionSequence[instruction.SwitchOperandTargetCount];
                context.methodBody.MakeExpressionUnreorderable( context.currentSequence );

                for ( int i = 0; i < cases.Length; i++ )
                {
                    SyntaxInstructionSequence caseSequence = new SyntaxInstructionSequence( context.methodBody, context.currentSequence, (InstructionSequence) null );
                    InstructionSequence target = instruction.GetSwitchOperandTarget( i );
                    context.methodBody.AssignStackVariables( target, caseSequence, true );
                    caseSequence.AppendExpression( new GotoExpression( context.methodBody, target ) );
                    cases[i] = caseSequence;
                }

                AppendStatement( context, new SwitchExpression( value, cases ) );
            }


            private void PushLoadIndirect( InstructionContext context, IntrinsicType type, Instruction instruction )
            {
                Expression address = context.methodBody.Pop();
                context.methodBody.Push( CreateValueOf( address, context.methodBody.module.Cache.GetIntrinsic( type ), instruction.InstructionPrefixes ) );
            }


            public override void VisitLdindI1( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.SByte, instruction );
            }


            public override void VisitLdindU1( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Byte, instruction );
            }


            public override void VisitLdindI2( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Int16, instruction );
            }


            public override void VisitLdindU2( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.UInt16, instruction );
            }


            public override void VisitLdindI4( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Int32, instruction );
            }


            public override void VisitLdindU4( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.UInt32, instruction );
            }


            public override void VisitLdindI8( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Int64, instruction );
            }


            public override void VisitLdindI( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.IntPtr, instruction );
            }


            public override void VisitLdindR4( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Single, instruction );
            }


            public override void VisitLdindR8( Instruction instruction, InstructionContext context )
            {
                this.PushLoadIndirect( context, IntrinsicType.Double, instruction );
            }


            public override void VisitLdindRef( Instruction instruction, InstructionContext context )
            {
                Expression address = context.methodBody.Pop();
                PointerTypeSignature pointerType = address.ReturnType as PointerTypeSignature;

                if ( pointerType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                Expression value = new ValueOfExpression( context.methodBody, pointerType.ElementType, address,
                                                          InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                          InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) );
                context.methodBody.Push( value );
            }


            public override void VisitStindRef( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression address = context.methodBody.Pop();
                PointerTypeSignature pointerType = address.ReturnType as PointerTypeSignature;

                if ( pointerType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                Expression target = new ValueOfExpression( context.methodBody, pointerType.ElementType, address,
                                                           InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                           InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) );
                AppendAssignment( context, target, value );
            }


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
                                                           InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                           InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) );

                IntrinsicTypeSignature elementType = GetUnderlyingType( pointerType.ElementType );

                if ( elementType == null || elementType.IntrinsicType != type )
                {
                    value = Convert( context, value, type, false );
                }

                AppendAssignment( context, target, value );
            }


            public override void VisitStindI1( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.SByte );
            }


            public override void VisitStindI2( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Int16 );
            }


            public override void VisitStindI4( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Int32 );
            }


            public override void VisitStindI8( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Int64 );
            }


            public override void VisitStindR4( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Single );
            }


            public override void VisitStindR8( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.Double );
            }


            public override void VisitAdd( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Add, Sign.Signed, null );
            }


            public override void VisitSub( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Subtract, Sign.Signed, null );
            }


            public override void VisitMul( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Multiply, Sign.Signed, null );
            }


            public override void VisitDiv( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Divide, Sign.Signed, null );
            }


            public override void VisitDivUn( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Divide, Sign.Unsigned, null );
            }


            public override void VisitRem( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Modulo, Sign.Signed, null );
            }


            public override void VisitRemUn( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Modulo, Sign.Unsigned, null );
            }


            public override void VisitAnd( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.And, Sign.None, null );
            }


            public override void VisitOr( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Or, Sign.None, null );
            }


            public override void VisitXor( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.ExclusiveOr, Sign.None, null );
            }


            public override void VisitShl( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.LeftShift, Sign.None, null );
            }


            public override void VisitShr( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.RightShift, Sign.Signed, null );
            }


            public override void VisitShrUn( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.RightShift, Sign.Unsigned, null );
            }


            public override void VisitNeg( Instruction instruction, InstructionContext context )
            {
                PushUnary( context, SyntaxElementKind.Negate, Sign.Signed );
            }


            public override void VisitNot( Instruction instruction, InstructionContext context )
            {
                PushUnary( context, SyntaxElementKind.Not, Sign.None );
            }


            private void PushConversion( InstructionContext context, IntrinsicType type, Sign sign = Sign.None, bool checkOverflow = false )
            {
                Expression value = GetTransformedExpression( context, context.methodBody.Pop(), sign );
                context.methodBody.Push( Convert( context, value, type, checkOverflow ) );
            }


            public override void VisitConvI1( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.SByte, Sign.None, false );
            }


            public override void VisitConvI2( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int16, Sign.None, false );
            }


            public override void VisitConvI4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int32, Sign.None, false );
            }


            public override void VisitConvI8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int64, Sign.None, false );
            }


            public override void VisitConvR4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Single, Sign.None, false );
            }


            public override void VisitConvR8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Double, Sign.None, false );
            }


            public override void VisitConvU4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt32, Sign.None, false );
            }


            public override void VisitConvU8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt64, Sign.None, false );
            }


            public override void VisitCallvirt( Instruction instruction, InstructionContext context )
            {
                this.VisitCall( instruction, context );
            }


            public override void VisitCpobj( Instruction instruction, InstructionContext context )
            {
                Expression source = context.methodBody.Pop();
                Expression destination = context.methodBody.Pop();
                AppendAssignment( context, CreateValueOf( destination, instruction.TypeOperand, instruction.InstructionPrefixes ),
                                  CreateValueOf( source, instruction.TypeOperand, instruction.InstructionPrefixes ) );
            }


            public override void VisitLdobj( Instruction instruction, InstructionContext context )
            {
                Expression address = context.methodBody.Pop();
                context.methodBody.Push( CreateValueOf( address, instruction.TypeOperand, instruction.InstructionPrefixes ) );
            }


            public override void VisitLdstr( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ConstantExpression( context.methodBody, context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.String ),
                                                                 instruction.StringOperand.ToString() ) );
            }


            public override void VisitNewobj( Instruction instruction, InstructionContext context )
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


            public override void VisitCastclass( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.Cast, instruction.TypeOperand, value ) );
            }


            public override void VisitIsinst( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.IsInstance, instruction.TypeOperand, value ) );
            }


            public override void VisitConvRUn( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Single, Sign.Unsigned, false );
            }


            public override void VisitUnbox( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.Unbox, instruction.TypeOperand, value ) );
            }


            public override void VisitThrow( Instruction instruction, InstructionContext context )
            {
                Expression exception = context.methodBody.Pop();
                AppendStatement( context, new UnaryExpression( context.methodBody, SyntaxElementKind.Throw,
                                                               context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Void ), exception ) );
            }


            public override void VisitLdfld( Instruction instruction, InstructionContext context )
            {
                Expression instance = context.methodBody.Pop();
                context.methodBody.Push( new FieldExpression( context.methodBody, instruction.FieldOperand, instance,
                                                              InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                              InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) ) );
            }


            public override void VisitLdflda( Instruction instruction, InstructionContext context )
            {
                Expression instance = context.methodBody.Pop();
                context.methodBody.Push( new AddressOfExpression( context.methodBody, new PointerTypeSignature( instruction.FieldOperand.FieldType, true ),
                                                                  new FieldExpression( context.methodBody, instruction.FieldOperand, instance, false, default( AddressAlignment ) ),
                                                                  InstructionPrefixExtensions.IsReadOnly( instruction.InstructionPrefixes ) ) );
            }


            public override void VisitStfld( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression instance = context.methodBody.Pop();
                AppendAssignment( context, new FieldExpression( context.methodBody, instruction.FieldOperand, instance,
                                                                InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                                InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) ), value );
            }


            public override void VisitLdsfld( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new FieldExpression( context.methodBody, instruction.FieldOperand, null,
                                                              InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                              InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) ) );
            }


            public override void VisitLdsflda( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new AddressOfExpression( context.methodBody, new PointerTypeSignature( instruction.FieldOperand.FieldType, true ),
                                                                  new FieldExpression( context.methodBody, instruction.FieldOperand, null, false, default( AddressAlignment ) ),
                                                                  InstructionPrefixExtensions.IsReadOnly( instruction.InstructionPrefixes ) ) );
            }


            public override void VisitStsfld( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                AppendAssignment( context, new FieldExpression( context.methodBody, instruction.FieldOperand, null,
                                                                InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                                InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) ), value );
            }


            public override void VisitStobj( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression address = context.methodBody.Pop();
                AppendAssignment( context, CreateValueOf( address, instruction.TypeOperand, instruction.InstructionPrefixes ), value );
            }


            private static Expression CreateValueOf( Expression address, ITypeSignature type, InstructionPrefixes prefixes )
            {
                ITypeSignature addressType = address.ReturnType.GetNakedType( TypeNakingOptions.IgnoreAll );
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
                    address = new UnaryExpression( address.GetMethodBody(), SyntaxElementKind.Cast, new PointerTypeSignature( type, isManaged ), address );
                }

                return new ValueOfExpression( address.GetMethodBody(), type, address,
                                              InstructionPrefixExtensions.IsVolatile( prefixes ),
                                              InstructionPrefixExtensions.GetAddressAlignment( prefixes ) );
            }


            public override void VisitConvOvfI1Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.SByte, Sign.Unsigned, true );
            }


            public override void VisitConvOvfI2Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int16, Sign.Unsigned, true );
            }


            public override void VisitConvOvfI4Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int32, Sign.Unsigned, true );
            }


            public override void VisitConvOvfI8Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int64, Sign.Unsigned, true );
            }


            public override void VisitConvOvfU1Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Byte, Sign.Unsigned, true );
            }


            public override void VisitConvOvfU2Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt16, Sign.Unsigned, true );
            }


            public override void VisitConvOvfU4Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt32, Sign.Unsigned, true );
            }


            public override void VisitConvOvfU8Un( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt64, Sign.Unsigned, true );
            }


            public override void VisitConvOvfIUn( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.IntPtr, Sign.Unsigned, true );
            }


            public override void VisitConvOvfUUn( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UIntPtr, Sign.Unsigned, true );
            }


            public override void VisitBox( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.Box, instruction.TypeOperand, value ) );
            }


            public override void VisitNewarr( Instruction instruction, InstructionContext context )
            {
                Expression length = context.methodBody.Pop();
                context.methodBody.Push( new NewArrayExpression( length, instruction.TypeOperand ) );
            }


            public override void VisitLdlen( Instruction instruction, InstructionContext context )
            {
                Expression array = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.ArrayLength,
                                                              context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Int32 ), array ) );
            }


            public override void VisitLdelema( Instruction instruction, InstructionContext context )
            {
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                ArrayTypeSignature arrayType = array.ReturnType.GetNakedType( TypeNakingOptions.IgnoreAll ) as ArrayTypeSignature;

                if ( arrayType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                context.methodBody.Push( CreateAddressOf( instruction, new BinaryExpression( context.methodBody, SyntaxElementKind.ArrayElement, arrayType.ElementType, array, index ) ) );
            }


            private static void PushArrayElement( InstructionContext context )
            {
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                ArrayTypeSignature arrayType = array.ReturnType.GetNakedType( TypeNakingOptions.IgnoreAll ) as ArrayTypeSignature;

                if ( arrayType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                context.methodBody.Push( new BinaryExpression( context.methodBody, SyntaxElementKind.ArrayElement, arrayType.ElementType, array, index ) );
            }


            public override void VisitLdelemI1( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemU1( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemI2( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemU2( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemI4( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemU4( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemI8( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemI( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemR4( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemR8( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            public override void VisitLdelemRef( Instruction instruction, InstructionContext context )
            {
                PushArrayElement( context );
            }


            private static void AppendArrayElementStore( InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                ArrayTypeSignature arrayType = array.ReturnType.GetNakedType( TypeNakingOptions.IgnoreAll ) as ArrayTypeSignature;

                if ( arrayType == null )
                {
                    throw new ArgumentOutOfRangeException();
                }

                AppendAssignment( context, new BinaryExpression( context.methodBody, SyntaxElementKind.ArrayElement, arrayType.ElementType, array, index ), value );
            }


            public override void VisitStelemI( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void VisitStelemI1( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void VisitStelemI2( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void VisitStelemI4( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void VisitStelemI8( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void VisitStelemR4( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void VisitStelemR8( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void VisitStelemRef( Instruction instruction, InstructionContext context )
            {
                AppendArrayElementStore( context );
            }


            public override void VisitLdelem( Instruction instruction, InstructionContext context )
            {
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                context.methodBody.Push( new BinaryExpression( context.methodBody, SyntaxElementKind.ArrayElement, instruction.TypeOperand, array, index ) );
            }


            public override void VisitStelem( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                Expression index = context.methodBody.Pop();
                Expression array = context.methodBody.Pop();
                AppendAssignment( context, new BinaryExpression( context.methodBody, SyntaxElementKind.ArrayElement, instruction.TypeOperand, array, index ), value );
            }


            public override void VisitUnboxAny( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.Unbox, instruction.TypeOperand, value ) );
            }


            public override void VisitConvOvfI1( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.SByte, Sign.Signed, true );
            }


            public override void VisitConvOvfU1( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Byte, Sign.Signed, true );
            }


            public override void VisitConvOvfI2( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int16, Sign.Signed, true );
            }


            public override void VisitConvOvfU2( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt16, Sign.Signed, true );
            }


            public override void VisitConvOvfI4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int32, Sign.Signed, true );
            }


            public override void VisitConvOvfU4( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt32, Sign.Signed, true );
            }


            public override void VisitConvOvfI8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Int64, Sign.Signed, true );
            }


            public override void VisitConvOvfU8( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt64, Sign.Signed, true );
            }


            public override void VisitRefanyval( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.RefAnyValue, instruction.TypeOperand, value ) );
            }


            public override void VisitCkfinite( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.CheckFinite, value.ReturnType, value ) );
            }


            public override void VisitMkrefany( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.MakeRefAny,
                                                              context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.TypedReference ), value ) );
            }


            public override void VisitLdtoken( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new MetadataExpression( context.methodBody, instruction.DeclarationOperand, SyntaxElementKind.Token,
                                                                 context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ) ) );
            }


            public override void VisitConvU2( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UInt16, Sign.None, false );
            }


            public override void VisitConvU1( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.Byte, Sign.None, false );
            }


            public override void VisitConvI( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.IntPtr, Sign.None, false );
            }


            public override void VisitConvOvfI( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.IntPtr, Sign.Signed, true );
            }


            public override void VisitConvOvfU( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UIntPtr, Sign.Signed, true );
            }


            public override void VisitAddOvf( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.AddChecked, Sign.Signed, null );
            }


            public override void VisitAddOvfUn( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.AddChecked, Sign.Unsigned, null );
            }


            public override void VisitMulOvf( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.MultiplyChecked, Sign.Signed, null );
            }


            public override void VisitMulOvfUn( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.MultiplyChecked, Sign.Unsigned, null );
            }


            public override void VisitSubOvf( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.SubtractChecked, Sign.Signed, null );
            }


            public override void VisitSubOvfUn( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.SubtractChecked, Sign.Unsigned, null );
            }


            public override void VisitEndfinally( Instruction instruction, InstructionContext context )
            {
            }


            public override void VisitLeave( Instruction instruction, InstructionContext context )
            {
                this.VisitBr( instruction, context );
            }


            public override void VisitLeaveS( Instruction instruction, InstructionContext context )
            {
            }


            public override void VisitStindI( Instruction instruction, InstructionContext context )
            {
                AppendStoreIndirect( context, instruction, IntrinsicType.IntPtr );
            }


            public override void VisitConvU( Instruction instruction, InstructionContext context )
            {
                this.PushConversion( context, IntrinsicType.UIntPtr, Sign.None, false );
            }


            public override void VisitArglist( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new ZeroaryExpression( context.methodBody, SyntaxElementKind.ArgumentList,
                                                                context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ) ) );
            }


            public override void VisitCeq( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.Equal, Sign.None, context.methodBody.booleanType );
            }


            public override void VisitCgt( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.GreaterThan, Sign.Signed, context.methodBody.booleanType );
            }


            public override void VisitCgtUn( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.GreaterThan, Sign.Unsigned, context.methodBody.booleanType );
            }


            public override void VisitClt( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.LessThan, Sign.Signed, context.methodBody.booleanType );
            }


            public override void VisitCltUn( Instruction instruction, InstructionContext context )
            {
                PushBinary( context, SyntaxElementKind.LessThan, Sign.Unsigned, context.methodBody.booleanType );
            }


            public override void VisitLdftn( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new MethodPointerExpression( context.methodBody, instruction.MethodOperand, null ) );
            }


            public override void VisitLdvirtftn( Instruction instruction, InstructionContext context )
            {
                Expression instance = context.methodBody.Pop();
                context.methodBody.Push( new MethodPointerExpression( context.methodBody, instruction.MethodOperand, instance ) );
            }


            public override void VisitLocalloc( Instruction instruction, InstructionContext context )
            {
                Expression size = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.LocalAllocate,
                                                              context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ), size ) );
            }


            public override void VisitEndfilter( Instruction instruction, InstructionContext context )
            {
            }


            public override void VisitInitobj( Instruction instruction, InstructionContext context )
            {
                Expression address = context.methodBody.Pop();
                AppendAssignment( context, CreateValueOf( address, instruction.TypeOperand, instruction.InstructionPrefixes ),
                                  new MetadataExpression( context.methodBody, (MetadataDeclaration) instruction.TypeOperand, SyntaxElementKind.DefaultValue,
                                                          instruction.TypeOperand ) );
            }


            public override void VisitCpblk( Instruction instruction, InstructionContext context )
            {
                Expression size = context.methodBody.Pop();
                Expression source = context.methodBody.Pop();
                Expression destination = context.methodBody.Pop();
                AppendStatement( context, new CopyBufferExpression( source, size, destination,
                                                                    InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                                    InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) ) );
            }


            public override void VisitInitblk( Instruction instruction, InstructionContext context )
            {
                Expression size = context.methodBody.Pop();
                Expression value = context.methodBody.Pop();
                AppendStatement( context, new InitBufferExpression( size, value,
                                                                    InstructionPrefixExtensions.IsVolatile( instruction.InstructionPrefixes ),
                                                                    InstructionPrefixExtensions.GetAddressAlignment( instruction.InstructionPrefixes ) ) );
            }


            public override void VisitRethrow( Instruction instruction, InstructionContext context )
            {
                AppendStatement( context, new UnaryExpression( context.methodBody, SyntaxElementKind.Throw,
                                                               context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Void ), null ) );
            }


            public override void VisitSizeof( Instruction instruction, InstructionContext context )
            {
                context.methodBody.Push( new MetadataExpression( context.methodBody, (MetadataDeclaration) instruction.TypeOperand, SyntaxElementKind.SizeOf,
                                                                 context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.Int32 ) ) );
            }


            public override void VisitRefanytype( Instruction instruction, InstructionContext context )
            {
                Expression value = context.methodBody.Pop();
                context.methodBody.Push( new UnaryExpression( context.methodBody, SyntaxElementKind.RefAnyType,
                                                              context.methodBody.module.Cache.GetIntrinsic( IntrinsicType.IntPtr ), value ) );
            }


            private static Expression Convert( InstructionContext context, Expression value, IntrinsicType type, bool checkOverflow = false )
            {
                return new UnaryExpression( context.methodBody, checkOverflow ? SyntaxElementKind.ConvertChecked : SyntaxElementKind.Convert,
                                            context.methodBody.module.Cache.GetIntrinsic( type ), value );
            }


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


            private static IntrinsicTypeSignature GetUnderlyingType( ITypeSignature typeSignature )
            {
                ITypeSignature naked = typeSignature.GetNakedType( TypeNakingOptions.IgnoreAll );


                IntrinsicTypeSignature intrinsicType = naked as IntrinsicTypeSignature;

                if ( intrinsicType != null )
                    return intrinsicType;

                IType type = naked as IType;

                return type == null ? null : EnumHelper.GetUnderlyingType( type );
            }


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


        private struct InstructionContext
        {
            public readonly Expression[] arguments;
            public readonly SyntaxMethodBody methodBody;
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

/*
 * Weaves value validation into method bodies for parameters, fields and properties. The
 * transformation declares the ChangeControlFlow and Custom effects and caches the module's
 * Exception type. Each instance wraps a method body with entry and/or success advice. For input
 * parameters and setter values the check runs on entry. For return values and output parameters it
 * runs after the body succeeds. The emitted code passes the aspect instance, the value (boxed when
 * needed), the location name, the location kind and the validation context to the validate method.
 * It throws the exception that method returns if the result is not null. Instances that validate
 * parameters of the same method are ordered by parameter ordinal and do not conflict with each
 * other.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.LocationInterception;
using PostSharp.Sdk.AspectWeaver.MethodBodyWrapping;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.MethodBodies;
using PostSharp.Sdk.Binary.PrimitiveTypes;
using PostSharp.Sdk.Binary.Tokens;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.WeavingSymbols;
using PostSharp.Serialization;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    sealed class LocationValidationTransformation : MethodBodyTransformation
    {
        private readonly Assets assets;

        public LocationValidationTransformation( AspectWeaver parent )
            : base( parent )
        {
            this.Effects.Add( "ChangeControlFlow" );
            this.Effects.Add( "Custom" );

            // The Assets object is built once per module through the module cache and shared by
            // every transformation on that module.
            this.assets = parent.Module.Cache.GetModuleItem(
                module => new Assets( module ) );
        }



        public override string GetDisplayName( MethodSemantics semantic )
        {
            return "Validates the value assigned to the parameter, field or property";
        }

        /// <summary>
        /// Each instance is bound to one target declaration, the type of the value it checks and
        /// the validate method to call.
        /// </summary>
        public AspectWeaverTransformationInstance CreateInstance(
            AspectWeaverInstance aspectWeaverInstance,
            MetadataDeclaration targetDeclaration,
            ITypeSignature valueType,
            IMethod validateMethod,
            bool isStateMachineAware,
            SymJoinPointAttributes symJoinPointAttributes )
        {
            return new LocationValidationTransformationInstance( this, aspectWeaverInstance, targetDeclaration, valueType, validateMethod, isStateMachineAware, symJoinPointAttributes );
        }

        /// <summary>
        /// Holds the module's reference to System.Exception, which types the local that receives
        /// the validation result.
        /// </summary>
        private class Assets
        {
            public readonly IType ExceptionType;

            public Assets( ModuleDeclaration module )
            {
                this.ExceptionType = (IType) module.FindType( typeof (Exception), BindingOptions.Default );
            }

        }

        private sealed class LocationValidationTransformationInstance :
            MethodBodyWrappingTransformationInstance,
            IComparableAspectDependencyObject,
            IAspectDependencyObjectIgnoreConflict
        {
            private readonly LocationValidationTransformation parent;
            private readonly MetadataDeclaration targetDeclaration;
            private readonly ITypeSignature valueType;
            private readonly IMethod validateMethod;

            public LocationValidationTransformationInstance(
                LocationValidationTransformation parent,
                AspectWeaverInstance aspectWeaverInstance,
                MetadataDeclaration targetDeclaration,
                ITypeSignature valueType,
                IMethod validateMethod,
                bool isStateMachineAware,
                SymJoinPointAttributes symJoinPointAttributes )
                : base( parent, aspectWeaverInstance, symJoinPointAttributes.WithLinesOfCodeAvoided( symJoinPointAttributes.LinesOfCodeAvoided.GetValueOrDefault( 1 ) ) )
            {
                this.parent = parent;
                this.targetDeclaration = targetDeclaration;
                this.valueType = valueType;
                this.validateMethod = validateMethod;
                this.IsStateMachineAware = isStateMachineAware;
            }

            /// <summary>
            /// Only method definitions and property setters are wrapped. For any other method
            /// semantic, such as a getter, no advice is produced and the body is left unchanged.
            /// </summary>
            protected override IMethodBodyWrappingAdvices GetAdvices( MethodBodyTransformationContext context )
            {
                if ( context.TargetElement.GetTokenType() == TokenType.MethodDef
                     || context.MethodSemantic == MethodSemantics.Setter )
                {
                    return new Implementation( this );
                }
                else
                {
                    return null;
                }
            }



            public override string GetDisplayName( MethodSemantics semantic )
            {
                switch ( this.targetDeclaration.MetadataToken.TokenType )
                {
                    case TokenType.ParamDef:
                        return string.Format( CultureInfo.InvariantCulture, "Validates the value passed to parameter '{0}'", ( (ParameterDeclaration) this.targetDeclaration ).Name );

                    case TokenType.FieldDef:
                    case TokenType.Property:
                        return "Validates the assigned value";
                }

                return base.GetDisplayName( semantic );
            }

            /// <summary>
            /// When both sides validate parameters, the lower ordinal is ordered first. For
            /// example, ordinal 0 against ordinal 2 gives Before, and equal ordinals give After.
            /// Every other pairing is resolved by AspectDependencyResolver.
            /// </summary>
            bool IComparableAspectDependencyObject.CompareTo(
                MetadataDeclaration targetElement,
                IAspectDependencyObject right,
                out AspectDependencyPosition position )
            {
                ParameterDeclaration leftParam = this.targetDeclaration as ParameterDeclaration;

                if ( leftParam != null )
                {
                    LocationValidationTransformationInstance rightTransformation = right as LocationValidationTransformationInstance;

                    if ( rightTransformation != null )
                    {
                        ParameterDeclaration rightParam = rightTransformation.targetDeclaration as ParameterDeclaration;

                        if ( rightParam != null )
                        {
                            if ( leftParam.Ordinal < rightParam.Ordinal )
                            {
                                position = AspectDependencyPosition.Before;
                            }
                            else
                            {
                                position = AspectDependencyPosition.After;
                            }

                            return true;
                        }
                    }
                }

                return AspectDependencyResolver.Compare( targetElement, this, right, out position );
            }

            /// <summary>
            /// Returns true only when both instances validate parameters with different ordinals.
            /// Two validations of the same parameter, or any case involving a field or property,
            /// still count as a conflict.
            /// </summary>
            bool IAspectDependencyObjectIgnoreConflict.IgnoreConflict( IAspectDependencyObject right )
            {
                ParameterDeclaration leftParam = this.targetDeclaration as ParameterDeclaration;

                if ( leftParam != null )
                {
                    LocationValidationTransformationInstance rightTransformation = right as LocationValidationTransformationInstance;

                    if ( rightTransformation != null )
                    {
                        ParameterDeclaration rightParam = rightTransformation.targetDeclaration as ParameterDeclaration;

                        if ( rightParam != null )
                        {
                            return leftParam.Ordinal != rightParam.Ordinal;
                        }
                    }
                }

                return false;
            }

            private class Implementation : IMethodBodyWrappingAdvices
            {
                private readonly LocationValidationTransformationInstance parent;

                /// <summary>
                /// Decides once which advices exist. A parameter is checked on entry if it is an
                /// input and on success if it is the return value or an output. Field and property
                /// targets are checked only on entry, where the setter receives the new value.
                /// </summary>
                public Implementation( LocationValidationTransformationInstance parent )
                {
                    this.parent = parent;

                    if ( this.parent.targetDeclaration.GetTokenType() == TokenType.ParamDef )
                    {
                        ParameterDeclaration parameter = (ParameterDeclaration) this.parent.targetDeclaration;
                        var parameterKind = this.parent.AspectWeaver.CompilerAdapterService.GetParameterKind( parameter );
                        this.HasOnEntryAdvice = parameterKind.IsInputParameter();

                        this.HasOnSuccessAdvice = parameterKind.IsReturn() || parameterKind.IsOutputParameter();
                    }
                    else
                    {
                        this.HasOnEntryAdvice = true;
                        this.HasOnSuccessAdvice = false;
                    }
                }

                #region IMethodBodyWrappingAdvices Members

                /// <summary>
                /// Null for both exception-related type lists, since validation adds no exception
                /// or exception-filter handling.
                /// </summary>
                public ITypeSignature[] ExceptionAdviceTypes
                {
                    get { return null; }
                }

                public ITypeSignature[] ExceptionFilterAdviceTypes
                {
                    get { return null; }
                }

                public bool HasOnEntryAdvice { get; }

                public bool HasOnSuccessAdvice { get; }

                /// <summary>
                /// No exit advice is ever requested, which leaves the three empty Implement methods
                /// at the end of this class as no-ops.
                /// </summary>
                public bool HasOnExitAdvice => false;

                public void ImplementOnEntryAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    if ( !this.HasOnEntryAdvice )
                        return;

                    this.ImplementValidation( adviseContext, LocationValidationContext.Default );
                }

                public void ImplementOnSuccessAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                    if ( !this.HasOnSuccessAdvice )
                        return;

                    this.ImplementValidation( adviseContext, LocationValidationContext.SuccessPostcondition );
                }

                /// <summary>
                /// Emits the full check into the advice block. Onto the stack it pushes the aspect
                /// instance, the value, the location name, the LocationKind and
                /// locationValidationContext, then calls validateMethod. The result is stored in
                /// the Exception-typed local and tested: null branches to the empty success
                /// sequence, and anything else is thrown.
                /// </summary>
                private void ImplementValidation( MethodBodyWrappingAdviseContext adviseContext, LocationValidationContext locationValidationContext )
                {
                    InstructionBlock block = adviseContext.InstructionBlock;
                    MethodBodyTransformationContext context = adviseContext.Context;

                    // We can reuse this variable from one call to another without reinitialization since we know that it is null if OnEntry
                    LocalVariableSymbol result = block.DefineLocalVariable( this.parent.parent.assets.ExceptionType, "e" );

                    // (Conditional) Throw the exception
                    InstructionSequence throwSequence = block.AddInstructionSequence();

                    // (Optional) Jump to here if validation succeeded
                    InstructionSequence successSequence = block.AddInstructionSequence();

                    // Load the aspect instance
                    InstructionWriter writer = adviseContext.InstructionWriter;
                    // All emitted instructions, including the branch and throw, go into
                    // throwSequence. The separately added successSequence is only the branch
                    // target that follows it.
                    writer.AttachInstructionSequence( throwSequence );

                    MethodMappingWriter methodMappingWriter = context.MethodMapping.CreateWriter();
                    // The aspect runtime instance is loaded first because it is the receiver of
                    // the validate-method call.
                    this.parent.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer, methodMappingWriter );

                    if ( this.parent.targetDeclaration.GetTokenType() == TokenType.ParamDef )
                    {
                        ParameterDeclaration parameter = (ParameterDeclaration) this.parent.targetDeclaration;

                        var kind = this.parent.AspectWeaver.CompilerAdapterService.GetParameterKind( parameter );
                        // Return values are read from the wrapper's return-value local instead of
                        // an argument. A by-reference return is dereferenced so that the validator
                        // receives the referenced value.
                        if ( kind == ParameterKind.Return || kind == ParameterKind.ByRefReturn )
                        {
                            // Loading the return value
                            writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, context.ReturnValueVariable );

                            // Convert the return value to object if necessary
                            if ( parameter.ParameterType.IsByRef() )
                            {
                                // If the parameter is "ref int", we load an 'int'.
                                writer.EmitInstructionLoadIndirect( this.parent.valueType );
                            }

                            this.EmitConversion( writer );

                            // Loading the parameter name
                            writer.EmitInstructionString( OpCodeNumber.Ldstr, "return value" );

                            // Loading the location kind
                            writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) LocationKind.ReturnValue );
                        }
                        else
                        {
                            // Ordinary parameters are loaded through the method mapping, which
                            // translates the declared ordinal into the argument slot of the
                            // wrapped body.
                            methodMappingWriter.EmitLoadArgument( parameter.Ordinal, writer );

                            // Convert the value to object if necessary
                            this.EmitConversion( writer );

                            // Loading the parameter name
                            writer.EmitInstructionString( OpCodeNumber.Ldstr, parameter.Name );

                            // Loading the location kind
                            writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) LocationKind.Parameter );
                        }
                    }
                    else if ( this.parent.targetDeclaration.GetTokenType() == TokenType.Property ||
                              this.parent.targetDeclaration.GetTokenType() == TokenType.FieldDef )
                    {
                        // For a field target, the element being woven must be a property, as this
                        // cast requires. The property's name is passed as the location name in
                        // either case.
                        PropertyDeclaration property = this.parent.targetDeclaration.GetTokenType() == TokenType.Property
                                                           ? (PropertyDeclaration) this.parent.targetDeclaration
                                                           : (PropertyDeclaration) context.TargetElement;

                        // Loading value
                        int sequenceArgumentIndex = context.MethodMapping.MethodSignature.ParameterCount - 1;
                        methodMappingWriter.EmitLoadArgument( sequenceArgumentIndex, writer );

                        // Convert the value to object if necessary
                        this.EmitConversion( writer );


                        // Loading the property name
                        writer.EmitInstructionString( OpCodeNumber.Ldstr, property.Name );

                        // Loading the location kind
                        writer.EmitInstructionInt32(
                            OpCodeNumber.Ldc_I4,
                            (int)
                            ( this.parent.targetDeclaration.GetTokenType() == TokenType.Property
                                  ? LocationKind.Property
                                  : LocationKind.Field ) );
                    }
                    else
                    {
                        // Only parameters, properties and fields are handled. Any other target
                        // stops weaving here.
                        throw new AssertionFailedException();
                    }

                    // Loading the validation context
                    writer.EmitInstructionInt32( OpCodeNumber.Ldc_I4, (int) locationValidationContext );

                    // Calling the validate method
                    writer.EmitInstructionMethod( OpCodeNumber.Call, this.parent.validateMethod );
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Stloc, result );

                    // If validation succeeded, skip the throw.
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, result );
                    // A null result means validation passed, so control jumps past the throw.
                    writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, successSequence );

                    // Throw the generated exception.
                    writer.EmitInstructionLocalVariable( OpCodeNumber.Ldloc, result );
                    writer.EmitInstruction( OpCodeNumber.Throw );

                    writer.DetachInstructionSequence();
                }

                /// <summary>
                /// Boxes the value when its type is a generic parameter, or when it is a value type
                /// but the validator's first parameter, after mapping generic arguments, is not
                /// one. Example: an int passed to a validator taking object is boxed, while an int
                /// passed to one taking int is not. For a generic parameter instantiated with a
                /// reference type, the IL box instruction leaves the reference unchanged.
                /// </summary>
                private void EmitConversion( InstructionWriter writer )
                {
                    if ( this.parent.valueType is IGenericParameter ||
                         ( this.parent.valueType.IsValueType() &&
                           !this.parent.validateMethod.GetParameterType( 0 ).MapGenericArguments( this.parent.validateMethod.GetGenericContext() ).IsValueType() ) )
                        // Parameter of the validation function is not a value type.
                    {
                        writer.EmitInstructionType( OpCodeNumber.Box, this.parent.valueType );
                    }
                }

                public void ImplementOnExceptionAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                }

                public void ImplementOnExceptionFilterAdvice( MethodBodyWrappingAdviseContext adviceContext )
                {
                }

                public void ImplementOnExitAdvice( MethodBodyWrappingAdviseContext adviseContext )
                {
                }

                #endregion
            }
        }
    }
}

/*
 * Weaves an aspect's handler methods into a target type, either as new members or as overrides of
 * methods that already exist. TryGetIntroducedMethodInfo looks for a clashing method and applies
 * the configured override action. When the clash is declared in the target type itself, it moves
 * the old body into a new private method. GetMethodSemantics applies the same step to each
 * semantic method of a method group. The resulting IntroduceMemberInfo is then passed to
 * ImplementMethod, which creates or reuses the definition, copies signature and attributes, and
 * emits a body forwarding every argument to the handler on the aspect instance; it must run after
 * the lookup step whose decisions it consumes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;
using StandardEffects = PostSharp.Aspects.Dependencies.StandardEffects;

// ReSharper disable PossibleNullReferenceException

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Base for transformations that introduce one named member; the constructor declares the
    /// effects and ordering rules that every such transformation shares.
    /// </summary>
    internal abstract class IntroduceMemberTransformation : StructuralTransformation
    {
        /// <summary>
        /// Besides the two effects, declares that this transformation commutes with another in two
        /// cases. The first is when both belong to the same aspect instance and the other is an
        /// IntroduceMemberTransformationInstance. The second is when the other aspect does not
        /// declare the import effect for the same member name.
        /// </summary>
        protected IntroduceMemberTransformation( AspectWeaver parentAspectWeaver, string memberName )
            : base( parentAspectWeaver )
        {
            // Declared effect
            this.Effects.Add( "MemberIntroduction" );
            // This second effect carries the member name, so other aspects can state dependencies
            // on the introduction of that exact member rather than on introductions in general.
            this.Effects.Add( StandardEffects.GetMemberIntroductionEffect( memberName ) );

            // Declared dependencies
            this.Dependencies.Add( new AspectDependency(
                AspectDependencyAction.Commute,
                new OrDependencyCondition(
                    new AndDependencyCondition( new SameAspectInstanceDependencyCondition(), new DependencyObjectTypeDependencyCondition<IntroduceMemberTransformationInstance>() ),
                    new NotDependencyCondition( new AspectEffectDependencyCondition( StandardEffects.GetMemberImportEffect( memberName ) ) ) ) ) );
        }


        /// <summary>
        /// Tag set on each newly introduced method in ImplementMethod, so the aspect weaver
        /// instance that introduced it can be read back from the method definition.
        /// </summary>
        internal static readonly TagId IntroducingAspectWeaverInstanceTag = TagId.Register( "47953E17-7BEA-4891-A525-2B952D063D7E" );

        /// <summary>
        /// Per-aspect-instance part of the transformation, holding the lookup, override,
        /// signature-copy and code-emission logic that concrete introductions build on.
        /// </summary>
        protected abstract class IntroduceMemberTransformationInstance : StructuralTransformationInstance
        {
            protected IntroduceMemberTransformationInstance( IntroduceMemberTransformation parent, AspectWeaverInstance aspectWeaverInstance, SymJoinPointAttributes symJoinPointAttributes )
                : base( parent, aspectWeaverInstance, symJoinPointAttributes )
            {
            }

            /// <summary>
            /// Gets the <see cref="IntroduceMemberInfo"/> related to target method for introduction in a given type.
            /// </summary>
            /// <param name="targetType">Target <see cref="TypeDefDeclaration"/>.</param>
            /// <param name="handlerMethod">The method to introduce or to use to override an existing one.</param>
            /// <param name="staticInfo">Holds the static information about this introduction.</param>
            /// <param name="introduceMemberInfo">Gets out a <see cref="IntroduceMemberInfo"/> for the specified method.</param>
            /// <param name="ignored">If <c>true</c>, the <see cref="IntroduceMemberInfo"/> has been ignored.</param>
            /// <returns><c>false</c> if the method must not be introduced or overridden (usually because an existing method doesn't fulfill the necessary requirement).</returns>
            protected bool TryGetIntroducedMethodInfo(TypeDefDeclaration targetType, GenericMethodReference handlerMethod, IntroduceMemberStaticInfo staticInfo, out IntroduceMemberInfo introduceMemberInfo, out bool ignored)
            {
                CoreTrace.AspectWeaver?.WriteLine("IntroduceMember: introduce method {{{0}}} into {{{1}}}", handlerMethod, targetType);

                // Resolves the handler as seen from the target module, with the aspect type's
                // generic context supplying type arguments and the handler's own generic
                // parameters kept as method parameters.
                IMethod instanceMethod = handlerMethod.GetInstance(
                    targetType.Module,
                    new GenericMap( targetType.Module, (this.AspectWeaverInstance.AspectType).GetGenericContext(GenericContextOptions.None), handlerMethod.GenericMap.Translate(targetType.Module).GetGenericMethodParameters()));
                // Maps generic arguments onto the instance's own declaring-type and method
                // contexts, giving a signature that can be compared against methods already
                // present in the target type.
                IMethodSignature method = instanceMethod.MapGenericArguments(
                    new GenericMap(
                        instanceMethod.Module,
                        instanceMethod.DeclaringType.GetGenericContext( GenericContextOptions.None ),
                        instanceMethod.GetGenericContext( GenericContextOptions.None ).GetGenericMethodParameters() ) );

                string name = handlerMethod.Method.Name;

                // Looks for a method with the same name and signature; a match may be declared in
                // the target type or in a parent type, and null means the member is simply new.
                GenericMethodReference existingMethod = BindingHelper.FindMethod( targetType, name, method, BindingOptions.Default );

                // A method of an interface that the type implements is no method of the type that the introduced one overrides.
                if ( existingMethod != null && existingMethod.Method.DeclaringType.IsInterface )
                {
                    existingMethod = null;
                }
                // introduceMemberInfo stays null on every path that returns before the end,
                // including the ignored ones, so callers must check both the return value and
                // ignored before using it.
                ignored = false;
                MethodDefDeclaration existingMethodDef = null;
                MethodDefDeclaration movedMethodDef = null;
                // PrivateScope is zero, so the attribute set starts empty and only gains the flags
                // added below.
                MethodAttributes introducedMethodAttributes = MethodAttributes.PrivateScope;
                introduceMemberInfo = null;

                // Only these six flags are carried over from the handler; the access and virtual
                // bits are decided separately from the advice properties and from the existing
                // method.
                if ((handlerMethod.Method.Attributes & MethodAttributes.HideBySig) != 0)
                    introducedMethodAttributes |= MethodAttributes.HideBySig;

                if ((handlerMethod.Method.Attributes & MethodAttributes.SpecialName) != 0)
                    introducedMethodAttributes |= MethodAttributes.SpecialName;

                if ((handlerMethod.Method.Attributes & MethodAttributes.RTSpecialName) != 0)
                    introducedMethodAttributes |= MethodAttributes.RTSpecialName;

                if ((handlerMethod.Method.Attributes & MethodAttributes.RequireSecObject) != 0)
                    introducedMethodAttributes |= MethodAttributes.RequireSecObject;

                if ((handlerMethod.Method.Attributes & MethodAttributes.HasSecurity) != 0)
                    introducedMethodAttributes |= MethodAttributes.HasSecurity;

                if ((handlerMethod.Method.Attributes & MethodAttributes.UnmanagedExport) != 0)
                    introducedMethodAttributes |= MethodAttributes.UnmanagedExport;

                // The checks run in a fixed order: override action, then static-ness, visibility
                // and by-ref parameter kinds. The first check that fails reports its error on the
                // existing method and returns false.
                if ( existingMethod != null )
                {
                    // We found an existing method.

                    if ( staticInfo.Properties.OverrideAction == MemberOverrideAction.Ignore )
                    {
                        CoreTrace.AspectWeaver?.WriteLine("IntroduceMember: existing method found, action ignored.");
                        ignored = true;
                        // Returning true with ignored set tells the caller to skip this member
                        // without treating it as a failure.
                        return true;
                    }
                    else if ( staticInfo.Properties.OverrideAction == MemberOverrideAction.Fail )
                    {
                        AspectWeaverMessageSource.Instance.Write(existingMethod.Method, SeverityType.Error, "LA0060", name, targetType, existingMethod.Method.DeclaringType);
                        return false;
                    }
                    else if ( existingMethod.Method.IsStatic )
                    {
                        // An existing static method cannot be taken over by the introduced
                        // instance method, so this reports LA0070.
                        AspectWeaverMessageSource.Instance.Write(existingMethod.Method, SeverityType.Error, "LA0070", name, targetType, existingMethod.Method.DeclaringType);
                        return false;
                    }
                    else if ( existingMethod.Method.Visibility != staticInfo.Properties.Visibility )
                    {
                        AspectWeaverMessageSource.Instance.Write(existingMethod.Method, SeverityType.Error, "LA0072", name, targetType, existingMethod.Method.DeclaringType);
                        return false;
                    }
                    else
                    {
                        // Check that the parameter kinds are the same.
                        for ( int i = 0; i < existingMethod.Method.Parameters.Count; i++ )
                        {
                            bool existingMethodParameterIsRef = this.AspectWeaver.CompilerAdapterService.GetParameterKind( existingMethod.Method.Parameters[i] ) == ParameterKind.ByRef;
                            bool newMethodParameterIsRef = this.AspectWeaver.CompilerAdapterService.GetParameterKind( handlerMethod.Method.Parameters[i] ) == ParameterKind.ByRef;

                            if ( existingMethodParameterIsRef != newMethodParameterIsRef )
                            {
                                AspectWeaverMessageSource.Instance.Write(existingMethod.Method, SeverityType.Error, "LA0192", name, targetType, existingMethod.Method.DeclaringType);
                                return false;
                            }
                        }
                    }

                    // A clash declared in the target type itself cannot be overridden, so its body
                    // is moved out and the method definition is reused as the introduced one.
                    if ( existingMethod.Method.DeclaringType == targetType )
                    {
                        // A null IsVirtual sets no requirement. Example: the existing method is
                        // virtual and not sealed, so true, while IsVirtual is false. Since true !=
                        // false, this reports LA0071. A sealed virtual method counts as
                        // non-virtual in this test.
                        if ( staticInfo.Properties.IsVirtual != null
                             && (existingMethod.Method.IsVirtual && !existingMethod.Method.IsSealed) != staticInfo.Properties.IsVirtual )
                        {
                            // We cannot override a virtual method of the same type with a non-virtual method.
                            AspectWeaverMessageSource.Instance.Write(existingMethod.Method, SeverityType.Error, "LA0071", name, targetType, existingMethod.Method.DeclaringType );
                            return false;
                        }

                        // We need to do a shadow copy of the implementation.

                        movedMethodDef = new MethodDefDeclaration
                        {
                            Attributes = MethodAttributes.HideBySig | MethodAttributes.Private,
                            Name = targetType.Methods.GetUniqueName( DebuggerSpecialNames.GetDeclarationSpecialName(
                                "{0}",
                                name,
                                DebuggerSpecialDeclarationKind.Other ) ),
                            CallingConvention = CallingConvention.HasThis,
                        };

                        // The new private method is named from a debugger special name built on
                        // the original name. That name is made unique among the type's methods, so
                        // it cannot collide with existing members.
                        targetType.Methods.Add( movedMethodDef );

                        // Copy the signature.
                        movedMethodDef.ReturnParameter = ParameterDeclaration.CreateReturnParameter( existingMethod.Method.ReturnParameter.ParameterType );

                        // The parameters are cloned from the existing method, so the moved body
                        // keeps the argument positions it was compiled against.
                        foreach ( ParameterDeclaration parameterDeclaration in existingMethod.Method.Parameters )
                        {
                            movedMethodDef.Parameters.Add( parameterDeclaration.Clone() );
                        }

                        // Move the body.
                        MethodBodyDeclaration body = existingMethod.Method.MethodBody;
                        // The original method is left without a body until ImplementMethod assigns
                        // a new one; from here on the old code lives only in movedMethodDef.
                        existingMethod.Method.MethodBody = null;
                        movedMethodDef.MethodBody = body;

                        // Move parameter.
                        for ( int i = 0; i < existingMethod.Method.Parameters.Count; i++ )
                        {
                            ParameterDeclaration newParameter = handlerMethod.Method.Parameters[i];

                            // Defaults declared on handler parameters are applied to the reused
                            // method's parameters, so its callers see the handler's defaults.
                            // Optional is added only when the handler sets it, and parameters
                            // without a handler default keep their own.
                            if ( (newParameter.Attributes & ParameterAttributes.HasDefault) != 0 )
                            {
                                var parameter = existingMethod.Method.Parameters[i];
                                
                                parameter.Attributes |= ParameterAttributes.HasDefault | (newParameter.Attributes & ParameterAttributes.Optional);
                                parameter.DefaultValue = newParameter.DefaultValue.Clone(targetType.Module);
                            }
                        }
                        
                        // Every registered INotifyMoveMethodBodyService is told about the move, so
                        // services tracking method bodies can follow the code to its new method.
                        foreach (INotifyMoveMethodBodyService notifier in Transformation.AspectInfrastructureTask.Project.GetServices<INotifyMoveMethodBodyService>())
                        {
                            notifier.MoveMethodBody( existingMethod.Method, movedMethodDef );
                        }

                        // Redirect all references to the moved code.
                        IntroduceMemberHelper.SetRedirection(existingMethod.Method, movedMethodDef, this.AspectWeaverInstance );
                        CoreTrace.AspectWeaver?.WriteLine( "IntroduceMember: existing method found in the same type, overriding to {0}.", movedMethodDef );
                        // Only this branch sets existingMethodDef, so the result's ExistingMethod
                        // is non-null only when the clashing method was declared in the target
                        // type.
                        existingMethodDef = existingMethod.Method;
                    }
                    else
                    {
                        // The method exist in a parent type. We can override it.

                        switch ( staticInfo.Properties.OverrideAction )
                        {
                            case MemberOverrideAction.OverrideOrFail:
                                // A parent method that is not virtual, or is sealed, cannot be
                                // overridden, so OverrideOrFail reports LA0061 and returns false.
                                if ( existingMethod.Method.IsVirtual && !existingMethod.Method.IsSealed )
                                    introducedMethodAttributes |= MethodAttributes.Virtual;
                                else
                                {
                                    AspectWeaverMessageSource.Instance.Write(existingMethod.Method, SeverityType.Error, "LA0061", name, targetType, existingMethod.Method.DeclaringType);
                                    return false;
                                }
                                break;

                            case MemberOverrideAction.OverrideOrIgnore:
                                if (existingMethod.Method.IsVirtual && !existingMethod.Method.IsSealed)
                                    introducedMethodAttributes |= MethodAttributes.Virtual;
                                else
                                {
                                    // With OverrideOrIgnore, a parent method that cannot be
                                    // overridden is skipped quietly, the same way as the Ignore
                                    // action.
                                    ignored = true;
                                    return true;
                                }

                                break;
                        }

                        CoreTrace.AspectWeaver?.WriteLine( "IntroduceMember: existing method found in a parent type, overriding." );
                    }
                }
                else
                {
                    // We didn't find an existing method.
                    if (staticInfo.Properties.IsVirtual == true)
                        introducedMethodAttributes |= MethodAttributes.NewSlot | MethodAttributes.Virtual;
                }

                // Override visibility.
                switch (staticInfo.Properties.Visibility )
                {
                    case Visibility.Assembly:
                        introducedMethodAttributes |= MethodAttributes.Assembly;
                        break;

                    case Visibility.FamilyAndAssembly:
                        introducedMethodAttributes |= MethodAttributes.FamANDAssem;
                        break;

                    case Visibility.FamilyOrAssembly:
                        introducedMethodAttributes |= MethodAttributes.FamORAssem;
                        break;

                    case Visibility.Family:
                        introducedMethodAttributes |= MethodAttributes.Family;
                        break;

                    case Visibility.Private:
                        introducedMethodAttributes |= MethodAttributes.Private;
                        break;
                    

                    case Visibility.Public:
                        introducedMethodAttributes |= MethodAttributes.Public;
                        break;
                }

                // Bundles the computed attributes, the reused method (null unless the clash was in
                // the target type), the method holding the moved body, and the static info, for
                // ImplementMethod.
                introduceMemberInfo = new IntroduceMemberInfo(
                    introducedMethodAttributes,
                    existingMethodDef,
                    movedMethodDef,
                    staticInfo );
                return true;
            }


            /// <summary>
            /// Creates an <see cref="IntroduceMemberInfoDictionary"/> for every <see cref="MethodSemanticDeclaration"/> of a <see cref="MethodGroupDeclaration"/>.
            /// </summary>
            /// <param name="targetType"></param>
            /// <param name="methodGroup"></param>
            /// <param name="methodGroupGenericContext">Generic context of the method group.</param>
            /// <param name="staticInfo">The dictionary of static information.</param>
            /// <returns>
            /// A dictionary of <see cref="IntroduceMemberInfo"/> including one entry per method of the <paramref name="methodGroup"/>,
            /// or <c>null</c> is <see cref="TryGetIntroducedMethodInfo"/> returned <c>false</c>.
            /// </returns>
            protected IntroduceMemberInfoDictionary GetMethodSemantics( 
                TypeDefDeclaration targetType, 
                MethodGroupDeclaration methodGroup, 
                GenericMap methodGroupGenericContext,
                IntroduceMemberStaticInfoDictionary staticInfo )
            {
                // Capacity is the group's member count, but the dictionary can end up smaller
                // because invisible and ignored semantics get no entry.
                IntroduceMemberInfoDictionary result = new IntroduceMemberInfoDictionary( methodGroup.Members.Count );

                foreach ( MethodSemanticDeclaration methodSemantic in methodGroup.Members.Cast<MethodSemanticDeclaration>() )
                {
                    // Semantic methods not visible from the target type are skipped without any
                    // error.
                    if ( VisibilityHelper.IsVisible( methodSemantic.Method, targetType ) )
                    {
                        bool ignored;

                        // Each visible semantic is resolved with its own static info, looked up by
                        // key; a semantic missing from staticInfo makes the dictionary indexer
                        // throw. The first failure makes the whole call return null and discards
                        // entries already collected, though bodies already moved for earlier
                        // semantics stay moved.
                        if ( !this.TryGetIntroducedMethodInfo(
                            targetType,
                            new GenericMethodReference( methodSemantic.Method, methodGroupGenericContext ),
                            staticInfo[methodSemantic],
                            out var info,
                            out ignored ) )
                        {
                            // The error has already been reported.
                            return null;
                        }                        

                        if ( !ignored )
                        {
                            result.Add( methodSemantic, info );
                        }
                    }
                }

                return result;
            }

            /// <summary>
            /// Creates the introduced method, or reuses the one recorded in introduceMemberInfo,
            /// and writes a body that forwards to the handler; it returns that method definition.
            /// Passing false for addSymJoinPoint suppresses the symbol join point.
            /// </summary>
            protected MethodDefDeclaration ImplementMethod(
                TransformationContext context,
                TypeDefDeclaration targetType,
                GenericMethodReference handlerMethod,
                IntroduceMemberInfo introduceMemberInfo,
                bool addSymJoinPoint = true )
            {
                ModuleDeclaration module = targetType.Module;
                // Translates the handler's generic map into the target module; it is reused below
                // when cloning generic parameter constraints.
                GenericMap genericMapAspectTypeToModule = handlerMethod.GenericMap.Translate(module);

                // Resolves the call target and its signature the same way
                // TryGetIntroducedMethodInfo does, so the emitted call and the copied parameter
                // types agree with the signature used for the lookup.
                IMethod targetMethod = handlerMethod.GetInstance(
                    module,
                    new GenericMap( module, this.AspectWeaverInstance.AspectType.GetGenericContext( GenericContextOptions.None ), genericMapAspectTypeToModule.GetGenericMethodParameters()));

                IMethodSignature targetMethodSignature = targetMethod.MapGenericArguments(
                    new GenericMap(
                        targetMethod.Module,
                        targetMethod.DeclaringType.GetGenericContext( GenericContextOptions.None ),
                        targetMethod.GetGenericContext( GenericContextOptions.None ).GetGenericMethodParameters() ) );

                MethodDefDeclaration methodDef;

                string name = handlerMethod.Method.Name;

                // ExistingMethod is null both when nothing clashed and when the clash was in a
                // parent type; both cases add a new definition.
                if ( introduceMemberInfo.ExistingMethod == null )
                {
                    // We need to introduce a new method and change the body.

                    if (addSymJoinPoint && context.MustAddSymJoinPoint)
                    {
                        // Falls back to a generated description naming the method when the join
                        // point attributes provide none.
                        this.AddSymJoinPoint(context, this.SymJoinPointAttributes.Description ?? $"Introduces method {name}");
                    }
                    
                    methodDef = new MethodDefDeclaration
                    {
                        Name = name,
                        CallingConvention = CallingConvention.HasThis,
                        Attributes = introduceMemberInfo.Attributes,
                    };

                    targetType.Methods.Add( methodDef );

                    // Lets later code find which aspect weaver instance introduced this method.
                    methodDef.SetTag( IntroducingAspectWeaverInstanceTag, this.AspectWeaverInstance );

                    // Copy generic parameters.
                    bool isTargetAssemblyOblivious = (targetType).IsInNullObliviousContext();
                    
                    foreach ( GenericParameterDeclaration sourceGenericParameter in handlerMethod.Method.GenericParameters )
                    {
                        // Each generic parameter is cloned into the target module and added before
                        // its attributes and constraints are copied; constraints are translated
                        // through the aspect-to-module map.
                        var targetGenericParameter = sourceGenericParameter.Clone(module);
                        methodDef.GenericParameters.Add( targetGenericParameter );
                        SmartCopyAttributes(sourceGenericParameter.CustomAttributes, targetGenericParameter.CustomAttributes, targetType, isTargetAssemblyOblivious, module);
                        targetGenericParameter.Constraints.AddRangeCloned(sourceGenericParameter.Constraints, genericMapAspectTypeToModule );
                    }

                    // Copy parameters
                    methodDef.Parameters.EnsureCapacity( handlerMethod.Method.Parameters.Count );

                    foreach ( ParameterDeclaration sourceParameter in handlerMethod.Method.Parameters )
                    {
                        // The parameter type comes from the mapped signature rather than from the
                        // source parameter, so generic arguments resolved from the aspect type
                        // appear in the introduced signature.
                        ParameterDeclaration targetParameter = sourceParameter.Clone( module, targetMethodSignature.GetParameterType( sourceParameter.Ordinal ) );
                        methodDef.Parameters.Add( targetParameter );
                        SmartCopyAttributes(sourceParameter.CustomAttributes, targetParameter.CustomAttributes, targetType, isTargetAssemblyOblivious, module);

                        // Default values are cloned into the target module together with the
                        // HasDefault flag.
                        if ( (sourceParameter.Attributes & ParameterAttributes.HasDefault) != 0 )
                        {
                            targetParameter.Attributes |= ParameterAttributes.HasDefault;
                            targetParameter.DefaultValue = sourceParameter.DefaultValue.Clone(module);
                        }

                        // For a virtual introduced method, each by-ref handler parameter gets the
                        // in-parameter custom modifier on its type. The check keeps the modifier
                        // from being added twice when the type already has it.
                        if ( methodDef.IsVirtual )
                        {
                            ParameterKind kind = this.AspectWeaver.CompilerAdapterService.GetParameterKind( sourceParameter );
                            if ( kind == ParameterKind.ByRef )
                            {
                                ITypeSignature type = targetParameter.ParameterType;

                                if ( !type.HasInParameterCustomModifier() )
                                {
                                    targetParameter.ParameterType = type.AddInParameterCustomModifier();
                                }
                            }
                        }
                    }

                    // Copy return type
                    methodDef.ReturnParameter = handlerMethod.Method.ReturnParameter.Clone(module, targetMethodSignature.ReturnType);
                    // Return parameter attributes go through the same filtering as those of
                    // parameters and generic parameters.
                    SmartCopyAttributes(handlerMethod.Method.ReturnParameter.CustomAttributes, methodDef.ReturnParameter.CustomAttributes, targetType, isTargetAssemblyOblivious, module);

                    // Set all attributes to the 'compiler-generated' value.
                    CompilerGeneratedAttributeHelper.AddAttributes( methodDef );
                    
                    // Create Nullable attributes, depending on the compiler
                    NullableAttributeHelper.CopyNullableContext(handlerMethod, methodDef);
                }
                else
                {
                    // Method already exists.
                    if (addSymJoinPoint && context.MustAddSymJoinPoint)
                    {
                        this.AddSymJoinPoint(context, this.SymJoinPointAttributes.Description ?? $"Overrides method {name}");
                    }
                    
                    // The reused method's old body was already moved to MovedMethod by
                    // TryGetIntroducedMethodInfo, and a fresh empty body is assigned here.
                    methodDef = introduceMemberInfo.ExistingMethod;
                    methodDef.MethodBody = new MethodBodyDeclaration();
                }

                // Configured custom attributes are copied in both the new and the reused case.
                CopyCustomAttributesHelper.CopyCustomAttributes( introduceMemberInfo.StaticInfo.CopyCustomAttributeInfos, methodDef );
                
                // Code is emitted only when the method has a body; otherwise the definition is
                // returned with its signature alone.
                if ( methodDef.HasBody )
                {
                    // Emit code
                    methodDef.MethodBody.RootInstructionBlock = methodDef.MethodBody.CreateInstructionBlock();

                    using ( InstructionWriter writer = InstructionWriter.GetInstance() )
                    {
                        // The first block is a trampoline block, it includes just a NOP instruction with a trampoline symbol sequence point. This
                        // will be used by debuggers to know when we are entering a method body and redirecti execution to our instrumentation code.
                        InstructionBlock trampolineBlock = methodDef.MethodBody.RootInstructionBlock.AddChildBlock();
                        InstructionSequence trampolineInstructionSequence = trampolineBlock.AddInstructionSequence();
                        writer.AttachInstructionSequence( trampolineInstructionSequence );
                        writer.EmitSymbolSequencePoint(SymbolSequencePoint.Trampoline);
                        writer.EmitInstruction(OpCodeNumber.Nop);
                        writer.DetachInstructionSequence();

                        // The body block is added after the trampoline block within the root
                        // block, so the trampoline NOP runs first.
                        InstructionBlock bodyBlock = methodDef.MethodBody.RootInstructionBlock.AddChildBlock();
                        InstructionSequence entryInstructionSequence = bodyBlock.AddInstructionSequence();

                        // The finalizer acts specially when the aspect is instance-scoped. It must check whether the aspect instance is still being referenced. If not, it must perform cleanup. 
                        if ( AspectWeaverInstance.IsInstanceScoped && !handlerMethod.Method.IsStatic && name.Equals( "Finalize", StringComparison.Ordinal ) && methodDef.Parameters.Count == 0 )
                        {
                            // Create the two extras instructions sequences to test for the prototype.
                            InstructionSequence testFinalizerInstructionSequence = bodyBlock.AddInstructionSequence(
                                position: NodePosition.Before,
                                relatedInstructionSequence: entryInstructionSequence );
                            // The test sequence sits before the entry sequence, so when neither
                            // branch is taken it falls through into the normal forwarding call to
                            // the handler.
                            InstructionSequence callFinalizerInstructionSequence = bodyBlock.AddInstructionSequence(
                                relatedInstructionSequence: entryInstructionSequence );

                            /* This code must be emitted:
                             
                                test:
                                    ld<AspectRuntimeInstanceField>
                                    brfalse call
                                    ld<AspectRuntimeInstanceField>
                                    ldsfld PrototypeInstance
                                    beq call
                                
                                call:
                                    <BaseCall>
                                    ret
                                    
                             */
                            writer.AttachInstructionSequence( testFinalizerInstructionSequence );
                            // Trace: if the aspect field is null, brfalse jumps to the call
                            // sequence. If it holds the PrototypeInstance value, beq jumps there
                            // too. Any other instance falls through to the handler.
                            this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer );
                            writer.EmitBranchingInstruction( OpCodeNumber.Brfalse, callFinalizerInstructionSequence ); // Here we jump only if we must call the finalizer.
                            
                            this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer );
                            writer.EmitInstructionField( OpCodeNumber.Ldsfld, this.AspectWeaverInstance.AspectRuntimeInstanceField.PrototypeField );
                            writer.EmitBranchingInstruction( OpCodeNumber.Beq, callFinalizerInstructionSequence );
                            writer.DetachInstructionSequence();

                            writer.AttachInstructionSequence( callFinalizerInstructionSequence );

                            // When the type had its own finalizer, its moved body is called on
                            // this; otherwise the call sequence only returns.
                            if (introduceMemberInfo.MovedMethod != null)
                            {
                                writer.EmitInstruction(OpCodeNumber.Ldarg_0);
                                writer.EmitInstructionMethod( introduceMemberInfo.MovedMethod.GetCallOpCode(), GenericHelper.GetCanonicalGenericInstance( introduceMemberInfo.MovedMethod ) );
                            }

                            writer.EmitInstruction( OpCodeNumber.Ret );
                            writer.DetachInstructionSequence();
                        }

                        // Other members must just call the corresponding method.
                        writer.AttachInstructionSequence( entryInstructionSequence );

                        // For an instance handler, the aspect instance is pushed as the call
                        // target; a static handler receives only the arguments.
                        if (!handlerMethod.Method.IsStatic)
                            this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField( writer );

                        for ( int i = 0; i < methodDef.Parameters.Count; i++ )
                        {
                            // Argument 0 is this, given the HasThis calling convention, so
                            // parameters load from index 1; with two parameters this emits ldarg 1
                            // and ldarg 2.
                            writer.EmitInstructionInt16( OpCodeNumber.Ldarg, (short) (i + 1) );
                        }

                        // Since ret follows directly, whatever the handler returns is what the
                        // introduced method returns.
                        writer.EmitInstructionMethod( handlerMethod.Method.GetCallOpCode(), targetMethod );
                        writer.EmitInstruction( OpCodeNumber.Ret );
                        writer.DetachInstructionSequence();
                    }
                }

                // In the reused case, this is the same definition that TryGetIntroducedMethodInfo
                // found and emptied.
                return methodDef;
            }

            
            /// <summary>
            /// Copies custom attributes from a handler item onto its introduced counterpart in the
            /// target module. Attribute types that the target cannot reference are given special
            /// handling.
            /// </summary>
            private static void SmartCopyAttributes(CustomAttributeDeclarationCollection sourceAttributes,
                CustomAttributeDeclarationCollection targetCollection, 
                TypeDefDeclaration target,
                bool isTargetAssemblyOblivious,
                ModuleDeclaration targetModule)
            {
                foreach (var attribute in sourceAttributes)
                {
                    // We must filter out attributes that are defined in the context of a different module. Two cases
                    // (1) The attribute is defined in the woven module (the type does not have to be accessible),
                    // (2) The attribute is defined in another modules, but the type is accessible from the target type
                    //     (typically in case of inheritance)
                    var attributeType = attribute.Constructor.DeclaringType;

                    // NullableAttribute is matched by its full name. In a null-oblivious target it
                    // is dropped; otherwise CopyPrecisely rebuilds it for the target, and a null
                    // result adds nothing.
                    if (attributeType.Name == "System.Runtime.CompilerServices.NullableAttribute")
                    {
                        // For the time being, we ignore the fact that NullableAttribute may have been
                        // declared in two different places with different definitions (it happens when some
                        // types of the context are in assemblies, others in modules in multimodule assemblies);
                        if (!isTargetAssemblyOblivious)
                        {
                            // take an old-style Nullable attribute and smart-copy it
                            var copiedNullable = NullableAttributeHelper.CopyPrecisely(attribute, target);
                            if (copiedNullable != null)
                                targetCollection.Add(copiedNullable.Translate(targetModule));
                        }
                    }
                    else if (!VisibilityHelper.IsVisible(attributeType, target) && !VisibilityHelper.IsExternallyVisible(attributeType))
                    {
                        // IsReadOnly attributes are replaced by a copy built for the target; any
                        // other such attribute is not copied and reports LA0201 instead.
                        if (CrossAssemblyIsReadOnlyConverter.IsReadOnlyAttribute(attributeType.Name))
                        {
                            var copiedReadOnlyAttribute = CrossAssemblyIsReadOnlyConverter.Copy(target);
                            if (copiedReadOnlyAttribute != null)
                                targetCollection.Add(copiedReadOnlyAttribute.Translate(targetModule));
                        }
                        else
                        {
                            // we suppress this message for any attribute that we have dealt above
                            AspectWeaverMessageSource.Instance.Write(target, SeverityType.Error, "LA0201", attributeType, target);
                        }
                    }
                    else
                    {
                        // the usual case that we need not treat specially
                        targetCollection.Add(attribute.Clone(targetModule));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Static configuration of one introduction, made of generic context, advice properties and
    /// attribute-copy rules; all three are set only by the constructor.
    /// </summary>
    internal sealed class IntroduceMemberStaticInfo
    {
        public IntroduceMemberStaticInfo( GenericMap genericContext, IIntroduceMemberAdviceProperties properties, ICollection<CopyCustomAttributesInfo> copyCustomAttributesInfos)
        {
            Properties = properties;
            CopyCustomAttributeInfos = copyCustomAttributesInfos;
            GenericContext = genericContext;
        }

        /// <summary>
        /// Gets the generic context where the introduced method was defined.
        /// </summary>
        public GenericMap GenericContext { get; private set; }

        /// <summary>
        /// Gets the configured introduction properties.
        /// </summary>
        public IIntroduceMemberAdviceProperties Properties { get; private set;}

        /// <summary>
        /// Gets the copy custom attribute attributes configured in the pointcut source.
        /// </summary>
        public ICollection<CopyCustomAttributesInfo> CopyCustomAttributeInfos { get; private set;}
    }

    /// <summary>
    /// Static info per semantic method, which GetMethodSemantics reads by indexer for each visible
    /// semantic.
    /// </summary>
    internal sealed class IntroduceMemberStaticInfoDictionary : Dictionary<MethodSemanticDeclaration, IntroduceMemberStaticInfo>
    {
        public IntroduceMemberStaticInfoDictionary(int capacity)
            : base(capacity)
        {
        }
    }

    /// <summary>
    /// Result of GetMethodSemantics, holding one entry per visible semantic that was not ignored.
    /// </summary>
    internal sealed class IntroduceMemberInfoDictionary : Dictionary<MethodSemanticDeclaration, IntroduceMemberInfo>
    {
        public IntroduceMemberInfoDictionary(int capacity)
            : base(capacity)
        {
        }
    }

    /// <summary>
    /// Decision made by TryGetIntroducedMethodInfo and consumed by ImplementMethod. ExistingMethod
    /// is set only when the clash was declared in the target type itself, and MovedMethod is then
    /// the private method that holds its former body.
    /// </summary>
    internal sealed class IntroduceMemberInfo
    {
        public IntroduceMemberInfo( MethodAttributes attributes, MethodDefDeclaration existingMethod, MethodDefDeclaration movedMethod, IntroduceMemberStaticInfo staticInfo )
        {
            Attributes = attributes;
            ExistingMethod = existingMethod;
            MovedMethod = movedMethod;
            StaticInfo = staticInfo;
        }

        /// <summary>
        /// Gets the resulting attributes that must be applied to the introduced method.
        /// </summary>
        public MethodAttributes Attributes { get; private set; }

        /// <summary>
        /// Gets the existing method that must be reuse for introduction then <see cref="MemberOverrideAction"/>
        /// is set to <see cref="MemberOverrideAction.OverrideOrFail"/> or <see cref="MemberOverrideAction.OverrideOrIgnore"/>.
        /// This property returns <c>null</c> if there is no existing method to reuse.
        /// </summary>
        public MethodDefDeclaration ExistingMethod { get; private set; }

        /// <summary>
        /// Gets the method where the existing method code has been move, if an existing method must be overridden
        /// and won't be called by the base method.
        /// </summary>
        public MethodDefDeclaration MovedMethod { get; private set; }

        /// <summary>
        /// Gets the properties of the introduction, in a <see cref="IntroduceMemberStaticInfo"/> object.
        /// </summary>
        public IntroduceMemberStaticInfo StaticInfo { get; private set; }
    }
}

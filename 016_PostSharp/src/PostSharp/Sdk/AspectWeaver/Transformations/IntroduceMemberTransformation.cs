/*
 * Provides the shared base for transformations that add methods, or replace or override existing
 * ones, on a target type, with a body that forwards each call to a handler method on the aspect.
 * Building a transformation records introduction effects and a conflict dependency keyed by the
 * member name. Derived instances first call TryGetIntroducedMethodInfo, or GetMethodSemantics for
 * a method group, to decide how the handler maps onto the target type. That step may move an
 * existing method's body into a new private method. They then call ImplementMethod with the
 * resulting info to create or reuse the method and emit the forwarding body.
 */
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Utilities;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.Extensibility.Tasks;


namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Derived classes pass the name of the member they introduce, which keys both the effects and
    /// the dependency below.
    /// </summary>
    internal abstract class IntroduceMemberTransformation : StructuralTransformation
    {
        protected IntroduceMemberTransformation( AspectWeaver parentAspectWeaver, string memberName )
            : base( parentAspectWeaver )
        {
            // The generic effect and the name-specific effect let dependency rules of other
            // advices refer to this introduction, either in general or for this member name only.
            this.Effects.Add("MemberIntroduction");
			this.Effects.Add(StandardEffects.GetMemberIntroductionEffect(memberName));
			
			// Setup dependencies. We introduce only one member of a given name in a given type.
			this.Dependencies.Add(new AspectDependency(AspectDependencyAction.Conflict,
				new OrDependencyCondition(
					
					// ... except if we have several advices for the same aspect instance.
					new AndDependencyCondition(
						new SameAspectInstanceDependencyCondition(),
						new DependencyObjectTypeDependencyCondition<IntroduceMemberTransformationInstance>()),
						
					// ... or except the actually expected profile.
					new NotDependencyCondition(new AspectEffectDependencyCondition(StandardEffects.GetMemberImportEffect(memberName))))
			));
        }

        /// <summary>
        /// Per-aspect-instance base whose methods must be used in order: first resolve the
        /// introduction info, then implement the method from it.
        /// </summary>
        protected abstract class IntroduceMemberTransformationInstance : StructuralTransformationInstance
        {
            protected IntroduceMemberTransformationInstance(IntroduceMemberTransformation parent, AspectWeaverInstance aspectWeaverInstance)
                : base(parent, aspectWeaverInstance)
            {
            }


            /// <summary>
            /// Tries to map a member introduction declaration with an existing member in a target type,
            /// and produces a member introduction information object (<see cref="IntroduceMemberInfo"/>.)
            /// </summary>
            /// <param name="targetType">Type into which a member will be introduced.</param>
            /// <param name="handlerMethod">Aspect method containing the member introduction information.</param>
            /// <param name="staticInfo">Member introduction information retrived from the custom attribute.</param>
            /// <param name="introduceMemberInfo">The object into which an introduction information object will be returned.</param>
            /// <param name="ignored">When <c>true</c>, the introduction information has been retrived successfully and indicates
            /// that the member introduction must no produce any effect. If <c>ignored==true</c>, the value of <paramref name="introduceMemberInfo"/>
            /// is not significant.</param>
            /// <returns><c>true</c> if the member introduction information has been retrieved 
            /// and <paramref name="introduceMemberInfo"/> has been set, or if <paramref name="ignored"/> is <c>true</c>. 
            /// Returns <c>false</c> if an error occurred.</returns>
            protected bool TryGetIntroducedMethodInfo(TypeDefDeclaration targetType, MethodDefDeclaration handlerMethod,
                IntroduceMemberStaticInfo staticInfo, out IntroduceMemberInfo introduceMemberInfo, out bool ignored)
            {
                CoreTrace.AspectWeaver.WriteLine("IntroduceMember: introduce method {{{0}}} into {{{1}}}", handlerMethod, targetType);
                // The lookup uses the handler's name and signature, so only a method with a
                // matching signature in the target type or a base type counts as existing.
                GenericMethodReference overridenMethod = targetType.FindMethod(handlerMethod.Name, handlerMethod);
                ignored = false;
                
                MethodDefDeclaration existingMethod = null;
                // HideBySig is always set; the override branches and the visibility switch below
                // add the rest. For example, a public handler overriding a virtual, unsealed
                // method of a base type with OverrideOrFail and IsVirtual false gets HideBySig,
                // Virtual, Final and Public.
                MethodAttributes attributes = MethodAttributes.HideBySig;
                introduceMemberInfo= null;
                

                    if (overridenMethod != null)
                    {
                        // With Ignore, any existing method with the same signature wins and
                        // nothing is introduced.
                        if (staticInfo.Attribute.OverrideAction == MemberOverrideAction.Ignore)
                        {
                            CoreTrace.AspectWeaver.WriteLine("IntroduceMember: existing method found, action ignored.");
                            ignored = true;
                            return true;
                        }

                        // Default does not permit any collision with an existing method, whether
                        // it is declared in the target type or inherited.
                        if (staticInfo.Attribute.OverrideAction == MemberOverrideAction.Default)
                        {
                            AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0060",
								handlerMethod.Name, targetType, overridenMethod.Method.DeclaringType);
                            return false;
                        }

                        if (overridenMethod.Method.IsStatic)
                        {
                            AspectWeaverMessageSource.Instance.Write(SeverityType.Error,
                                                             "LA0070",
                                                             handlerMethod.Name, targetType,
                                                             overridenMethod.Method.DeclaringType);
                            return false;
                        }

                        // The existing method's visibility must equal the requested one exactly;
                        // the check is not a widening or narrowing rule.
                        if (overridenMethod.Method.Visibility != staticInfo.Attribute.Visibility)
                        {
                            AspectWeaverMessageSource.Instance.Write(SeverityType.Error,
                                                             "LA0072",
                                                             handlerMethod.Name, targetType,
                                                             overridenMethod.Method.DeclaringType);
                            return false;
                        }

                        // A match declared in the target type itself is taken over in place, while
                        // a match inherited from a base type is overridden by a new method in the
                        // else branch.
                        if (overridenMethod.Method.DeclaringType == targetType)
                        {
                            // Only an explicitly specified IsVirtual is compared, because the
                            // existing method keeps its own attributes and is not redeclared.
                            if (staticInfo.Attribute.IsIsVirtualSpecified &&
                                overridenMethod.Method.IsVirtual != staticInfo.Attribute.IsVirtual)
                            {
                                AspectWeaverMessageSource.Instance.Write(SeverityType.Error,
                                                                 "LA0071",
                                                                 handlerMethod.Name, targetType,
                                                                 overridenMethod.Method.
                                                                     DeclaringType);
                                return false;
                            }

                            // If the member is introduced in the same class, the introduced member
                            // does not override but replaces the existing method.
                            MethodDefDeclaration replacedMethod = new MethodDefDeclaration
                            {
                                Attributes = MethodAttributes.Private | MethodAttributes.HideBySig,
                                Name = targetType.Methods.GetUniqueName( DebuggerSpecialNames.GetDeclarationSpecialName("{0}", handlerMethod.Name, DebuggerSpecialDeclarationKind.Other) ),
                                CallingConvention = CallingConvention.HasThis
                            };
                            // The replacement method is added before its signature is filled in.
                            // The name is made unique within the type's methods so that it cannot
                            // collide with an existing one.
                            targetType.Methods.Add( replacedMethod );


                            // Assign the return type and parameters.
                            replacedMethod.ReturnParameter =
                                ParameterDeclaration.CreateReturnParameter(overridenMethod.Method.ReturnParameter.ParameterType);
                            foreach (ParameterDeclaration parameter in overridenMethod.Method.Parameters)
                                replacedMethod.Parameters.Add( parameter.Clone() );

                            // Move the method body.
                            MethodBodyDeclaration existingMethodBody = overridenMethod.Method.MethodBody;
                            // The original method is left without a body here; ImplementMethod
                            // later gives it a new body that forwards to the aspect.
                            overridenMethod.Method.MethodBody = null;

                            // Attach the method body.
                            replacedMethod.MethodBody = existingMethodBody;

                            // Move exception handling info.
                            IndexUsagesTask.MoveMethodBody( overridenMethod.Method, replacedMethod );

                            // Setup deviation.
                            IntroduceMemberHelper.SetRedirection( overridenMethod.Method, replacedMethod, this.AspectWeaverInstance );
                            CoreTrace.AspectWeaver.WriteLine("IntroduceMember: existing method found in the same type, overriding to {0}.", replacedMethod);

                            // Recording the original method makes ImplementMethod reuse it instead
                            // of adding a new one. The attributes computed here are then not
                            // applied to it.
                            existingMethod = overridenMethod.Method;

                        }
                        else
                        {
                            // No existingMethod is recorded on this path, so ImplementMethod adds
                            // a new method that overrides the inherited one through the Virtual
                            // bit. An action other than the two cases below adds no Virtual bit.
                            switch(staticInfo.Attribute.OverrideAction)
                            {
                                case MemberOverrideAction.OverrideOrFail:
                                    // Only a virtual method that is not sealed can be overridden;
                                    // otherwise OverrideOrFail reports an error and
                                    // OverrideOrIgnore drops the introduction.
                                    if (overridenMethod.Method.IsVirtual && !overridenMethod.Method.IsSealed )
                                    {
                                        attributes |= MethodAttributes.Virtual;
                                    }
                                    else
                                    {
                                        AspectWeaverMessageSource.Instance.Write(SeverityType.Error, 
                                                                            "LA0061",
                                                                            handlerMethod.Name, targetType, overridenMethod.Method.DeclaringType);
                                        return false;
                                    }
                                    break;


                                case MemberOverrideAction.OverrideOrIgnore:
                                    if (overridenMethod.Method.IsVirtual && !overridenMethod.Method.IsSealed )
                                    {
                                        attributes |= MethodAttributes.Virtual;
                                    }
                                    else
                                    {
                                        ignored = true;
                                        return true;
                                    }
                                    break;
                            }

                            // Final keeps the new override from being overridden again in derived
                            // types unless the introduction asks for a virtual member.
                            if (!staticInfo.Attribute.IsVirtual) attributes |= MethodAttributes.Final;

                            CoreTrace.AspectWeaver.WriteLine("IntroduceMember: existing method found in a parent type, overriding.");
                        }
                    }
                    else if (staticInfo.Attribute.IsVirtual)
                    {
                        // With no existing method, a virtual introduction needs a new vtable slot.
                        // VtableLayoutMask has the same bit value as NewSlot in System.Reflection.
                        attributes |= MethodAttributes.Virtual | MethodAttributes.VtableLayoutMask;
                    }

                    // Maps the requested visibility to its access bits; a value not listed here
                    // adds no access bits.
                    switch (staticInfo.Attribute.Visibility)
                    {
                        case PostSharp.Reflection.Visibility.Assembly:
                            attributes |= MethodAttributes.Assembly;
                            break;
                        case PostSharp.Reflection.Visibility.FamilyAndAssembly:
                            attributes |= MethodAttributes.FamANDAssem;
                            break;
                        case PostSharp.Reflection.Visibility.FamilyOrAssembly:
                            attributes |= MethodAttributes.FamORAssem;
                            break;
                        case PostSharp.Reflection.Visibility.Family:
                            attributes |= MethodAttributes.Family;
                            break;
                        case PostSharp.Reflection.Visibility.Private:
                            attributes |= MethodAttributes.Private;
                            break;
                        case PostSharp.Reflection.Visibility.Public:
                            attributes |= MethodAttributes.Public;
                            break;
                    }

                    // Reached only on success; the info carries the attributes, the original
                    // method to reuse when one was taken over in place, and the static info for
                    // custom attribute copying.
                    introduceMemberInfo = new IntroduceMemberInfo(attributes, existingMethod, staticInfo);
                    return true;
            }


            /// <summary>
            /// Gets the method semantics for a given method group.
            /// </summary>
            /// <param name="targetType">The target type.</param>
            /// <param name="methodGroup">The method group.</param>
            /// <param name="staticInfo">Member introduction information for each member of the group.</param>
            protected IntroduceMemberInfoDictionary GetMethodSemantics( TypeDefDeclaration targetType, MethodGroupDeclaration methodGroup,
                                                                IntroduceMemberStaticInfoDictionary staticInfo)
            {
                // Capacity is the group's member count, but the result has fewer entries when some
                // members are ignored.
                IntroduceMemberInfoDictionary semantics = new IntroduceMemberInfoDictionary( methodGroup.Members.Count);
                bool ignored;
                IntroduceMemberInfo introduceMemberInfo;
                // Right now we do not check for conflicts.

                foreach (MethodSemanticDeclaration methodSemantic in methodGroup.Members)
                {
                    // The first member that fails makes the whole group fail with null. Members
                    // already processed may have modified the target type by that point.
                    if (!TryGetIntroducedMethodInfo(targetType, methodSemantic.Method,
                                                    staticInfo[methodSemantic], out introduceMemberInfo, out ignored)) return null;

                    // Ignored members are left out, so a caller sees only the accessors that must
                    // actually be implemented.
                    if (!ignored) semantics.Add(methodSemantic, introduceMemberInfo);
                }

                return semantics;
            }



            /// <summary>
            /// Implements a method resulting from a method introduction.
            /// </summary>
            /// <param name="targetType">Type into which the member is introduced or overriden.</param>
            /// <param name="handlerMethod">Aspect method containing introduced code.</param>
            /// <param name="introduceMemberInfo">The object containing the information about method introduction.</param>
            /// <returns>Method onto which the aspect code has been bound.</returns>
            protected MethodDefDeclaration ImplementMethod(TransformationContext context, TypeDefDeclaration targetType, MethodDefDeclaration handlerMethod,
                                                         IntroduceMemberInfo introduceMemberInfo)
            {
                ModuleDeclaration module = targetType.Module;
                MethodDefDeclaration introducedMethod;


                    // A null existing method means either no match was found or an inherited
                    // method is being overridden; in both cases a new method is added.
                    if (introduceMemberInfo.ExistingMethod == null)
                    {
                        // Add an introduced method.

                        if (context.MustAddSymJoinPoint) AddSymJoinPoint(context, "Introduce method " + handlerMethod.Name);

                        // The new method is always an instance method and takes the attributes
                        // computed in TryGetIntroducedMethodInfo.
                        introducedMethod = new MethodDefDeclaration
                        {
                            Name = handlerMethod.Name,
                            CallingConvention = CallingConvention.HasThis,
                            Attributes = introduceMemberInfo.Attributes
                        };

                        targetType.Methods.Add(introducedMethod);

                        // Parameters and return type are cloned from the handler into the target
                        // module, so the new method's signature mirrors the handler's.
                        introducedMethod.Parameters.EnsureCapacity(handlerMethod.Parameters.Count);
                        foreach (ParameterDeclaration parameter in handlerMethod.Parameters)
                            introducedMethod.Parameters.Add(parameter.Clone(module, true));

                        introducedMethod.ReturnParameter = handlerMethod.ReturnParameter.Clone(targetType.Module, true);
                    }
                    else
                    {
                        // Override an existing method.

                        if (context.MustAddSymJoinPoint) AddSymJoinPoint(context, "Override method " + handlerMethod.Name);

                        // A method taken over in place keeps its signature and attributes and gets
                        // an empty body in place of the one moved away earlier.
                        introducedMethod = introduceMemberInfo.ExistingMethod;
                        introducedMethod.MethodBody = new MethodBodyDeclaration();
                    }

                    CopyCustomAttributesHelper.CopyCustomAttributes(introduceMemberInfo.StaticInfo.CopyCustomAttributeInfos, introducedMethod);
                    
                    // Code is emitted only when the method has a body; otherwise only the
                    // declaration and copied custom attributes are kept.
                    if (introducedMethod.HasBody)
                    {
                        introducedMethod.MethodBody.RootInstructionBlock = introducedMethod.MethodBody.CreateInstructionBlock();
                        InstructionSequence methodInstructionSequence = introducedMethod.MethodBody.RootInstructionBlock.AddInstructionSequence(
                            null, NodePosition.After);

                        // Call the method in the aspect.
                        using (InstructionWriter writer = new InstructionWriter())
                        {
                            writer.AttachInstructionSequence(methodInstructionSequence);

                            // An instance handler needs the aspect object loaded first as its
                            // receiver; a static handler takes only the forwarded arguments.
                            if (!handlerMethod.IsStatic) this.AspectWeaverInstance.AspectRuntimeInstanceField.EmitLoadField(writer);

                            // Argument 0 of the introduced method is its own this, so forwarding
                            // starts at 1. A method with two parameters emits ldarg 1 and ldarg 2.
                            for (int i = 0; i < introducedMethod.Parameters.Count; i++)
                            {
                                writer.EmitInstructionInt16(OpCodeNumber.Ldarg, ( short )(i + 1));
                            }

                            // The tail prefix lets the forwarding call reuse the introduced
                            // method's stack frame, and the ret follows directly after the call as
                            // a tail call requires.
                            writer.EmitPrefix(InstructionPrefixes.Tail);
                            // A virtual dispatch is used only when the handler could be
                            // overridden, that is when neither the method nor its declaring type
                            // is sealed; otherwise a direct call is emitted.
                            writer.EmitInstructionMethod(handlerMethod.IsVirtual && !handlerMethod.IsSealed &&
                                                         !handlerMethod.DeclaringType.IsSealed
                                                            ? OpCodeNumber.Callvirt
                                                            : OpCodeNumber.Call, handlerMethod.Translate(introducedMethod.Module));
                            writer.EmitInstruction(OpCodeNumber.Ret);
                            writer.DetachInstructionSequence();
                        }
                    }

                
               // Returns the method that now forwards to the aspect, whether newly added or
               // reused.
               return introducedMethod;
            }
        }
    }
}

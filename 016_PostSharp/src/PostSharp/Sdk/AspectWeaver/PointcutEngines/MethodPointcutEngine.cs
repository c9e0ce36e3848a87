/*
 * Lets an aspect pick its targets with a selector method of its own. Initialize must run before
 * EvaluatePointcut: it looks for the named method under every signature IEnumerable<T> Name(U). T
 * ranges over the reflection types for the pointcut's valid targets, U over those for the aspect's
 * own valid targets, and the one match is kept as a MethodInfo. EvaluatePointcut calls that method
 * on the aspect, maps each returned reflection object back to a declaration in the module, reports
 * whatever cannot be mapped or is not allowed, and yields the rest lazily. When Initialize reports
 * an error, selectorMethod stays null and evaluation yields nothing.
 */
using PostSharp.Sdk.CodeModel;
using System.Reflection;
using System.Collections;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using TokenType = PostSharp.Sdk.CodeModel.TokenType;

namespace PostSharp.Sdk.AspectWeaver.PointcutEngines
{
    internal class MethodPointcutEngine : IPointcutEngine
    {
        /// <summary>
        /// Valid targets of the pointcut; they decide the element types tried for the selector's
        /// return value.
        /// </summary>
        private MulticastTargets validTargets;
        /// <summary>
        /// Null until exactly one matching selector overload has been found.
        /// </summary>
        private MethodInfo selectorMethod;

        public void Initialize(AspectWeaver aspectWeaver, IAnnotationInstance pointcutAnnotation, MulticastTargets validTargets, MulticastAttributes validAttributes)
        {
            this.validTargets = validTargets;

            // Get the name of the pointcut method
            string pointcutMethodName = (string)pointcutAnnotation.Value.ConstructorArguments[0].Value.GetRuntimeValue();

            // Get the method candidates and filter them to get a single one
            TypeDefDeclaration aspectTypeDef = ((MethodDefDeclaration)pointcutAnnotation.TargetElement).DeclaringType;
            ModuleDeclaration module = aspectWeaver.Module;

            // Example: Method gives {object, MethodInfo, MethodBase} here, and an aspect valid on
            // Class gives {object, Type} below, so 3 × 2 = 6 signatures are tried.
            Set<ITypeSignature> choices = GetSuitableTypes(this.validTargets, module);
            Set<ITypeSignature> consumerChoices = GetSuitableTypes(aspectWeaver.ValidTargets, module);

            MethodDefDeclaration selectorMethodDef = null;
            // Single-element buffers, reused and overwritten before each signature is built.
            ITypeSignature[] consumerChoicesArray = new ITypeSignature[1];
            ITypeSignature[] choicesArray = new ITypeSignature[1];

            // The open IEnumerable<> definition, closed over each choice in the loop below.
            INamedType iEnumerableDef = (INamedType)module.Cache.GetType(typeof(IEnumerable<>), BindingOptions.RequireGenericDefinition);

            foreach (ITypeSignature choice in choices)
            {
                choicesArray[0] = choice;
                TypeSignature iEnumerableOfChoice = new GenericTypeInstanceTypeSignature(iEnumerableDef, choicesArray);

                foreach (ITypeSignature consumerChoice in consumerChoices)
                {
                    consumerChoicesArray[0] = consumerChoice;
                    // An instance method (HasThis) that takes one parameter of the consumer type
                    // and returns IEnumerable of the choice type.
                    MethodSignature pointcutMethodSignature = new MethodSignature(
                        module,
                        CallingConvention.HasThis,
                        iEnumerableOfChoice,
                        consumerChoicesArray, 0);

                    // Returns null when no method has this name with exactly this signature.
                    GenericMethodReference pointcutMethodCandidate = aspectTypeDef.FindMethod(pointcutMethodName, pointcutMethodSignature);

                    if (pointcutMethodCandidate != null)
                    {
                        // A second match means the name fits two signatures: LA0102 is reported
                        // and selectorMethod stays null.
                        if (selectorMethodDef != null)
                        {
                            AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0102", pointcutAnnotation.TargetElement, pointcutMethodName, aspectTypeDef);
                            return;
                        }
                        selectorMethodDef = pointcutMethodCandidate.Method;
                    }
                }
            }

            // No signature matched: LA0101 is reported and selectorMethod stays null.
            if (selectorMethodDef == null)
            {
                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0101", pointcutAnnotation.TargetElement, pointcutMethodName, aspectTypeDef);
                return;
            }

            // Resolved to a System.Reflection MethodInfo so that EvaluatePointcut can invoke it at
            // build time.
            selectorMethod = (MethodInfo)selectorMethodDef.GetSystemMethod(null, null, BindingOptions.Default);
        }


        /// <summary>
        /// Builds the set of reflection types that can stand for the given targets. Object is
        /// always included, so a selector typed on object fits any target. Each target flag adds
        /// its own reflection types.
        /// </summary>
        private static Set<ITypeSignature> GetSuitableTypes(MulticastTargets targets, ModuleDeclaration module)
        {
            Set<ITypeSignature> choices = new Set<ITypeSignature>();
            choices.Add(module.Cache.GetType(typeof(object)));

            if ( ( targets & MulticastTargets.Assembly ) != 0 )
            {
                choices.Add(module.Cache.GetType(typeof(Assembly)));
                
                // The _Assembly interface is offered next to Assembly, so either may be used as
                // the type.
                choices.Add(module.Cache.GetType(typeof(_Assembly)));
            }

            // Any type kind adds System.Type, and it is added only once, whatever the number of
            // type flags set.
            if ((targets & MulticastTargets.Delegate) != 0
                || (targets & MulticastTargets.Interface) != 0
                || (targets & MulticastTargets.Class) != 0
                || (targets & MulticastTargets.Struct) != 0
                || (targets & MulticastTargets.Enum) != 0)
            {
                choices.Add(module.Cache.GetType(typeof(System.Type)));
            }

            if (( targets & MulticastTargets.Event ) != 0)
            {
                choices.Add(module.Cache.GetType(typeof(EventInfo)));
            }
            if ( (targets & MulticastTargets.Field ) != 0)
            {
                choices.Add(module.Cache.GetType(typeof(FieldInfo)));
              
            }

            if ((targets & MulticastTargets.InstanceConstructor) != 0
                || (targets & MulticastTargets.StaticConstructor) != 0)
            {
                choices.Add(module.Cache.GetType(typeof(ConstructorInfo)));
                choices.Add(module.Cache.GetType(typeof(MethodBase)));
            }

            // AddIfAbsent is used because the constructor branch above may already have added
            // MethodBase.
            if ((targets & MulticastTargets.Method) != 0)
            {
                choices.Add(module.Cache.GetType(typeof(MethodInfo)));
                choices.AddIfAbsent(module.Cache.GetType(typeof(MethodBase)));
            }

            if ((targets & MulticastTargets.ReturnValue) != 0
                || (targets & MulticastTargets.Parameter) != 0)
            {
                choices.Add(module.Cache.GetType(typeof(ParameterInfo)));
                
            }
            if ((targets & MulticastTargets.NamedProperty) != 0)
            {
                choices.Add(module.Cache.GetType(typeof(PropertyInfo)));
            }

            return choices;
        }

        /// <summary>
        /// A parameter maps to its declaring member. Objects that are neither members nor
        /// parameters, such as an Assembly, give null.
        /// </summary>
        private static MemberInfo GetMemberInfo(object reflectionObject)
        {
            MemberInfo memberInfo = reflectionObject as MemberInfo;
            if (memberInfo != null)
                return memberInfo;

            ParameterInfo parameterInfo = reflectionObject as ParameterInfo;
            if (parameterInfo != null)
                return parameterInfo.Member;

            return null;
        }

        /// <summary>
        /// This is an iterator, so the selector runs only when enumeration starts. Invoke passes
        /// the aspect as "this" and the target's reflection object as the one argument. An
        /// exception thrown by the selector comes back wrapped in a TargetInvocationException.
        /// </summary>
        public IEnumerable<MetadataDeclaration> EvaluatePointcut(AspectWeaverInstance aspectInstance)
        {       
            if (this.selectorMethod != null)
            {
                ModuleDeclaration module = aspectInstance.AspectWeaver.Module;

                foreach (object memberUntyped in (IEnumerable)this.selectorMethod.Invoke(aspectInstance.Aspect, new object[] { aspectInstance.TargetReflectionObject }))
                {
                    // Null items from the selector are skipped without a message.
                    if (memberUntyped == null)
                    {
                        continue;
                    }

                    CoreTrace.AspectWeaver.WriteLine("MethodPointcutEngine: resolving  {0} {{{1}}}.",
                                                  memberUntyped.GetType().Name, memberUntyped);

                    // If this is a generic type instantiation, emit an error message rather then an assert.
                    Type type = memberUntyped as Type;
                    MethodInfo method = null;
                    // For any item other than a Type, type becomes the declaring type of the
                    // member (or of a parameter's member). method is set only for a MethodInfo.
                    // For an Assembly both stay null and the generic check is passed.
                    if (type == null)
                    {
                        MemberInfo memberInfo = GetMemberInfo(memberUntyped);
                        if (memberInfo != null)
                        {
                            type = memberInfo.DeclaringType;
                            method = memberInfo as MethodInfo;
                        }
                    }

                    // && binds tighter than ||. Example: typeof(List<int>) is generic but not a
                    // definition, so LA0109 is reported and the item is skipped; typeof(List<>)
                    // passes.
                    if (type != null && type.IsGenericType && !type.IsGenericTypeDefinition
                        || method != null && method.IsGenericMethod && !method.IsGenericMethodDefinition)
                    {
                        AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0109",
                            this.selectorMethod.DeclaringType,
                            this.selectorMethod,
                            aspectInstance.TargetElement,
                            memberUntyped);

                        continue;
                    }

                    MetadataDeclaration memberDef;
                    TokenType memberType;

                    // When lookup fails, memberType gives the kind of the object, and that kind
                    // chooses the message. Property and event use LA0103 with the declaring type,
                    // a parameter uses LA0104 with its member, None uses LA0106 with the target
                    // element's class, and any other kind uses LA0105.
                    if (!module.FindDeclaration(memberUntyped, out memberDef, out memberType))
                        switch (memberType)
                        {
                            case TokenType.Property:
                                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0103",
                                    this.selectorMethod.DeclaringType,
                                    this.selectorMethod,
                                    aspectInstance.TargetElement,
                                    ((PropertyInfo)memberUntyped).DeclaringType,
                                    memberUntyped);
                                break;

                            case TokenType.Event:
                                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0103",
                                    this.selectorMethod.DeclaringType,
                                    this.selectorMethod,
                                    aspectInstance.TargetElement,
                                    ((EventInfo)memberUntyped).DeclaringType,
                                    memberUntyped);
                                break;

                            case TokenType.ParamDef:
                                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0104",
                                    this.selectorMethod.DeclaringType,
                                    this.selectorMethod,
                                    aspectInstance.TargetElement,
                                    ((ParameterInfo)memberUntyped).Member.DeclaringType.FullName,
                                    ((ParameterInfo)memberUntyped).Member.Name);
                                break;

                            case TokenType.None:
                                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0106",
                                    this.selectorMethod.DeclaringType,
                                    this.selectorMethod,
                                    aspectInstance.TargetElement,
                                    aspectInstance.TargetElement.GetType().Name);
                                break;


                            default:
                                AspectWeaverMessageSource.Instance.Write(SeverityType.Error, "LA0105",
                                    this.selectorMethod.DeclaringType,
                                    this.selectorMethod,
                                    aspectInstance.TargetElement,
                                    memberUntyped.GetType().Name,
                                    memberUntyped);
                                break;


                        }
                    else
                    {
                        // With a non-static runtime instance field and a target inside a type,
                        // each selected member must have the same parent type as the target;
                        // otherwise LA0110 is reported and the item is skipped.
                        if ( !aspectInstance.AspectRuntimeInstanceField.IsStatic && aspectInstance.TargetElement.ParentType != null && aspectInstance.TargetElement.ParentType != memberDef.ParentType )
                        {
                            AspectWeaverMessageSource.Instance.Write( SeverityType.Error, "LA0110",
                                this.selectorMethod.DeclaringType,
                                this.selectorMethod,
                                aspectInstance.TargetElement,
                                memberType,
                                memberDef,
                                aspectInstance.TargetElement.ParentType );
                            continue;
                        }

                        yield return memberDef;
                    }

                }
            }
        }
    }
}

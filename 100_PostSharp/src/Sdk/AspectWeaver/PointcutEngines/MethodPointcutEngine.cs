/*
 * Resolves a pointcut by calling a selector method declared next to the annotated pointcut method.
 * The selector receives the aspect's target as a reflection object and returns the elements to
 * advise. Initialize finds the selector by name, trying every pairing of a parameter type suited
 * to the aspect's valid targets with an IEnumerable<T> return type suited to the advice's valid
 * targets, and it fails when no overload or more than one overload fits. EvaluatePointcut invokes
 * the selector on the aspect instance through ExecuteUserCode and maps each returned reflection
 * object to a declaration of the module. Results that cannot be mapped, are generic instances or
 * belong to another parent type are reported as errors; every other result is yielded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.AspectInfrastructure;
using static PostSharp.Sdk.User.Metrics;

namespace PostSharp.Sdk.AspectWeaver.PointcutEngines
{
    class MethodPointcutEngine : IPointcutEngine
    {
        /// <summary>
        /// Valid targets of the advice; they decide which element types the selector's
        /// IEnumerable&lt;T&gt; return type may use.
        /// </summary>
        private MulticastTargets validTargets;
        /// <summary>
        /// Stays null until Initialize finds exactly one selector; while it is null,
        /// EvaluatePointcut yields nothing.
        /// </summary>
        private MethodInfo selectorMethod;

        public bool Initialize( AspectWeaver aspectWeaver, IAnnotationInstance pointcutAnnotation, 
            AdviceInfo advice, MulticastTargets validTargets, MulticastAttributes validAttributes )
        {
            this.validTargets = validTargets;

            if ( !aspectWeaver.ImplementationMetricsDisabled )
            {
                // Records the use of this feature once, unless implementation metrics are
                // disabled.
                CompilerUsage.UsedFeatures.Set.AddIfAbsent( "MethodPointcut" );
            }

            // Get the parameter of the current pointcut method.
            string methodName = (string) pointcutAnnotation.Value.ConstructorArguments[0].Value.GetRuntimeValue();
            // The selector is looked up on the type that declares the method carrying the pointcut
            // annotation.
            TypeDefDeclaration declaringType = ((MethodDefDeclaration) pointcutAnnotation.TargetElement).DeclaringType;

            // Find the method invoked by the current pointcut method.
            ModuleDeclaration module = aspectWeaver.Module;

            // Candidate element types for the return value come from the advice's targets, and
            // candidate parameter types come from the aspect's targets. Both sets contain object,
            // so a selector that takes object or returns IEnumerable<object> always has a chance
            // to match.
            Set<ITypeSignature> targetTypes = GetSuitableTypes( this.validTargets, module );
            Set<ITypeSignature> aspectTypes = GetSuitableTypes( aspectWeaver.ValidTargets, module );

            ITypeSignature[] parameters1 = new ITypeSignature[1];
            ITypeSignature[] parameters2 = new ITypeSignature[1];
            MethodDefDeclaration selectorMethod = null;

            // Open IEnumerable<> definition; it is closed over each candidate element type below.
            INamedType enumerable = (INamedType)module.Cache.GetType(typeof(System.Collections.Generic.IEnumerable<>), BindingOptions.RequireGenericDefinition);

            foreach ( ITypeSignature targetType in targetTypes )
            {
                parameters1[0] = targetType;

                GenericTypeInstanceTypeSignature enumerableOfTargetType = new GenericTypeInstanceTypeSignature(enumerable, parameters1);
                foreach ( ITypeSignature aspectType in aspectTypes )
                {
                    parameters2[0] = aspectType;

                    // Instance method (HasThis) returning IEnumerable<targetType> with one
                    // parameter of aspectType and no generic parameters. For an aspect on types
                    // whose advice targets methods, both IEnumerable<MethodInfo> Select(Type) and
                    // IEnumerable<object> Select(object) are tried, among others.
                    MethodSignature methodSignature =
                        new MethodSignature(
                            module,
                            CallingConvention.HasThis,
                            enumerableOfTargetType,
                            parameters2,
                            0);

                    GenericMethodReference methodReference = declaringType.FindMethod(methodName, methodSignature);

                    if ( methodReference != null )
                    {
                        // A second signature matching under another type pairing makes the choice
                        // ambiguous, so LA0102 is reported and initialization fails.
                        if ( selectorMethod != null )
                        {
                            AspectWeaverMessageSource.Instance.Write( pointcutAnnotation, SeverityType.Error, "LA0102", pointcutAnnotation.TargetElement, methodName, 
                                declaringType );
                            return false;
                        }
                        else
                        {
                            selectorMethod = methodReference.Method;
                        }
                    }
                }
            }

            // No pairing produced a method with this name, so LA0101 is reported.
            if ( selectorMethod == null )
            {
                AspectWeaverMessageSource.Instance.Write( pointcutAnnotation, SeverityType.Error, "LA0101", pointcutAnnotation.TargetElement, methodName, 
                    declaringType );
                return false;
            }

            // Converted to a runtime MethodInfo so that EvaluatePointcut can invoke it through
            // reflection.
            this.selectorMethod = (MethodInfo)selectorMethod.GetSystemMethod(null, null);
            return true;
        }

        /// <summary>
        /// Builds the set of reflection types that can represent an element of the given target
        /// kinds, with object always included. For example, Method | Property gives object,
        /// MethodInfo, MethodBase, LocationInfo and PropertyInfo.
        /// </summary>
        private static Set<ITypeSignature> GetSuitableTypes( MulticastTargets targets, ModuleDeclaration module )
        {
            Set<ITypeSignature> set = new Set<ITypeSignature> { module.Cache.GetType(typeof(object)) };

            Set<ITypeSignature> supportedTypes = set;

            if ((targets & MulticastTargets.Assembly) != 0)
                supportedTypes.Add(module.Cache.GetType(typeof(System.Reflection.Assembly)));

            if ((targets & MulticastTargets.AnyType) != 0)
                supportedTypes.Add(module.Cache.GetType(typeof(System.Type)));

            if ((targets & MulticastTargets.Event) != 0)
                supportedTypes.Add(module.Cache.GetType(typeof(System.Reflection.EventInfo)));

            if ((targets & MulticastTargets.Field) != 0)
                supportedTypes.Add(module.Cache.GetType(typeof(System.Reflection.FieldInfo)));

            if ((targets & (MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor)) != 0)
            {
                supportedTypes.Add(module.Cache.GetType(typeof(System.Reflection.ConstructorInfo)));
                // MethodBase covers constructors and methods alike.
                supportedTypes.Add(module.Cache.GetType(typeof(System.Reflection.MethodBase)));
            }

            if ((targets & MulticastTargets.Method) != 0)
            {
                supportedTypes.Add(module.Cache.GetType(typeof(System.Reflection.MethodInfo)));
                // AddIfAbsent keeps MethodBase from being added a second time when constructor
                // flags were also set.
                supportedTypes.AddIfAbsent(module.Cache.GetType(typeof(System.Reflection.MethodBase)));
            }

            // Fields, properties, parameters and return values can all be represented by a
            // LocationInfo.
            if ((targets & (MulticastTargets.Field | MulticastTargets.Property | MulticastTargets.Parameter | MulticastTargets.ReturnValue)) != 0)
                supportedTypes.Add(module.Cache.GetType(typeof(LocationInfo)));

            if ((targets & (MulticastTargets.Parameter | MulticastTargets.ReturnValue)) != 0)
                supportedTypes.Add(module.Cache.GetType(typeof(ParameterInfo)));

            if ((targets & MulticastTargets.Property) != 0)
                supportedTypes.Add(module.Cache.GetType(typeof(System.Reflection.PropertyInfo)));

            return supportedTypes;
        }

        /// <summary>
        /// Maps a member to itself and a parameter to the member that declares it; any other object
        /// gives null.
        /// </summary>
        private static MemberInfo GetMemberInfo(object reflectionObject)
        {
            MemberInfo info = reflectionObject as MemberInfo;
            if (info != null)
                return info;

            ParameterInfo info2 = reflectionObject as ParameterInfo;
            if (info2 != null)
                return info2.Member;

            return null;
        }

        /// <summary>
        /// Adapts the aspect's target reflection object to the selector's parameter type. A
        /// LocationInfo is unwrapped into the PropertyInfo, FieldInfo or ParameterInfo it holds
        /// when the parameter asks for one of those. Any object is wrapped by
        /// LocationInfo.ToLocationInfo when the parameter is LocationInfo.
        /// </summary>
        private static object ConvertReflectionObject(object reflectionObject, Type destinationType)
        {
            if (destinationType == typeof(PropertyInfo))
            {
                LocationInfo info = reflectionObject as LocationInfo;

                if (info != null)
                    return info.PropertyInfo;
            }
            else if (destinationType == typeof(FieldInfo))
            {
                LocationInfo info = reflectionObject as LocationInfo;

                if (info != null)
                    return info.FieldInfo;
            }
            else if (destinationType == typeof(ParameterInfo))
            {
                LocationInfo info = reflectionObject as LocationInfo;

                if (info != null)
                    return info.ParameterInfo;
            }
            else if (destinationType == typeof(LocationInfo))
            {
                return LocationInfo.ToLocationInfo(reflectionObject);
            }

            // Reached for any other parameter type, or when the object is not a LocationInfo; the
            // object is passed on unchanged.
            return reflectionObject;

        }

        /// <summary>
        /// Lazy iterator: the selector runs only when the caller starts enumerating, and each
        /// result is checked and yielded one at a time.
        /// </summary>
        public IEnumerable<PointcutMatch> EvaluatePointcut( AspectWeaverInstance aspectInstance )
        {
            // Initialize failed or was not run, so there is no selector to call.
            if ( this.selectorMethod == null )
                yield break;

            ModuleDeclaration module = aspectInstance.AspectWeaver.Module;
            // Location used by ExecuteUserCode to attribute failures inside the selector to the
            // selector method.
            MessageLocation location = MessageLocation.Of( selectorMethod );

            // The signature built in Initialize guarantees exactly one parameter.
            Type selectorMethodParameterType = this.selectorMethod.GetParameters()[0].ParameterType;       
            object convertedReflectionObject = ConvertReflectionObject( aspectInstance.TargetReflectionObject, selectorMethodParameterType );


            // Invoked on the aspect instance, because the selector signature is an instance
            // (HasThis) method.
            IEnumerable targets = aspectInstance.AspectWeaver.ExecuteUserCode<IEnumerable>(location,
                () => (IEnumerable) this.selectorMethod.Invoke(aspectInstance.Aspect, new object[] {convertedReflectionObject})
                );


            // A null result from the selector yields no matches.
            if (targets == null)
                yield break;

            // GetEnumerator, MoveNext, Current and Dispose can all run user iterator code, so each
            // one goes through ExecuteUserCode.
            IEnumerator targetEnumerator = aspectInstance.AspectWeaver.ExecuteUserCode<IEnumerator>(location, 
                targets.GetEnumerator
                );

            try
            {
                while (aspectInstance.AspectWeaver.ExecuteUserCode<bool>(location, 
                    targetEnumerator.MoveNext))
                {
                    // Retrieve the target element.

                    object targetReflectionObject =
                        aspectInstance.AspectWeaver.ExecuteUserCode<object>(location,
                        () => targetEnumerator.Current );

                    // Null elements returned by the selector are skipped without a message.
                    if (targetReflectionObject == null)
                        continue;

                    CoreTrace.AspectWeaver?.WriteLine( "MethodPointcutEngine: resolving  {0} {{{1}}}.", targetReflectionObject.GetType().Name, targetReflectionObject );

                    // A Type stands for itself. Other members map to their declaring type, and
                    // parameters map to the declaring type of their member. reflectionMethod is
                    // set only when the member is a MethodInfo.
                    Type reflectionType = targetReflectionObject as Type;
                    MethodInfo reflectionMethod = null;
                    if ( reflectionType == null )
                    {
                        MemberInfo reflectionMember = GetMemberInfo(targetReflectionObject);
                        if ( reflectionMember != null )
                        {
                            reflectionType = reflectionMember.DeclaringType;
                            reflectionMethod = reflectionMember as MethodInfo;
                        }
                    }

                    // A closed generic type, or a generic method instance, cannot be mapped to a
                    // declaration here, so it is reported as LA0109 and skipped.
                    if ( reflectionType != null && reflectionType.IsGenericType && !reflectionType.IsGenericTypeDefinition 
                        || (reflectionMethod != null && reflectionMethod.IsGenericMethod && !reflectionMethod.IsGenericMethodDefinition ) )
                    {
                        AspectWeaverMessageSource.Instance.Write( this.selectorMethod, SeverityType.Error, "LA0109", this.selectorMethod.DeclaringType, this.selectorMethod, 
                            aspectInstance.TargetElement, targetReflectionObject );
                        continue;
                    }

                    // Find target element.

                    if ( !module.FindDeclaration( targetReflectionObject, out MetadataDeclaration targetDeclaration, out TokenType targetTokenType ) )
                    {
                        // The out token type tells which kind of object failed to resolve and
                        // selects the message. Properties and events give LA0103 with their
                        // declaring type, parameters give LA0104, TokenType.None gives LA0106, and
                        // any other kind gives LA0105.
                        switch( targetTokenType )
                        {
                            case TokenType.Property:
                                AspectWeaverMessageSource.Instance.Write( this.selectorMethod, SeverityType.Error, "LA0103", this.selectorMethod.DeclaringType, 
                                    this.selectorMethod,
                                    aspectInstance.TargetElement, ((PropertyInfo) targetReflectionObject).DeclaringType, targetReflectionObject );
                                break;
                            case TokenType.Event:
                                AspectWeaverMessageSource.Instance.Write( this.selectorMethod, SeverityType.Error, "LA0103", this.selectorMethod.DeclaringType, 
                                    this.selectorMethod,
                                    aspectInstance.TargetElement, ((EventInfo) targetReflectionObject).DeclaringType, targetReflectionObject );
                                break;
                            case TokenType.ParamDef:
                                AspectWeaverMessageSource.Instance.Write(this.selectorMethod, SeverityType.Error, "LA0104", this.selectorMethod.DeclaringType, this.selectorMethod,
                                aspectInstance.TargetElement, 
                                    ((ParameterInfo)targetReflectionObject).Member.DeclaringType.FullName, ((ParameterInfo) targetReflectionObject).Member.Name);
                                break;
                            // For TokenType.None the message names the type of the aspect's target
                            // element, not the type of the returned object.
                            case TokenType.None:
                                AspectWeaverMessageSource.Instance.Write( this.selectorMethod, SeverityType.Error, "LA0106", this.selectorMethod.DeclaringType, 
                                    this.selectorMethod,
                                    aspectInstance.TargetElement, aspectInstance.TargetElement.GetType().Name );
                                break;
                            default:
                                AspectWeaverMessageSource.Instance.Write( this.selectorMethod, SeverityType.Error, "LA0105", this.selectorMethod.DeclaringType, 
                                    this.selectorMethod,
                                    aspectInstance.TargetElement, targetReflectionObject.GetType().Name, targetReflectionObject );
                                break;
                        }

                        continue;
                    }

                    // Check that the result is assignment compatible.

                    if ( !aspectInstance.AspectRuntimeInstanceField.IsStatic
                         && aspectInstance.TargetElement.ParentType != null
                         && !ReferenceEquals( aspectInstance.TargetElement.ParentType, targetDeclaration.ParentType ) )
                    {
                        // When the aspect's runtime instance is held in a non-static field and the
                        // target has a parent type, a result whose parent type is a different
                        // object is reported as LA0110 and skipped.
                        AspectWeaverMessageSource.Instance.Write( this.selectorMethod, SeverityType.Error, "LA0110", this.selectorMethod.DeclaringType, 
                            this.selectorMethod,
                            aspectInstance.TargetElement,
                            targetTokenType, targetDeclaration, aspectInstance.TargetElement.ParentType );
                        continue;
                    }

                    yield return new PointcutMatch( targetDeclaration, false );
                }
            }
            finally
            {
                // The finally block also runs when the consumer stops enumerating early, so the
                // user enumerator is disposed in that case too.
                IDisposable disposable = targetEnumerator as IDisposable;
                if ( disposable != null )
                    aspectInstance.AspectWeaver.ExecuteUserCode( location, () => disposable.Dispose() );
            }
        }
    }
}

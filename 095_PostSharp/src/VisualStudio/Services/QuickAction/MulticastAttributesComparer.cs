/*
 * Matches Visual Studio code-model elements against PostSharp multicast attribute filters, and
 * maps elements to multicast target kinds. CompareAttributes dispatches on the element kind to a
 * per-kind check. Each check tests the element's access through CompareAccess, then the attribute
 * groups relevant to that kind, and needs at least one accepted flag in every group it tests.
 * OverrideMulticastAttributes fills any group a child leaves empty from a parent, so that an
 * unspecified group does not reject everything. ToMulticastTarget converts an element into its
 * MulticastTargets kind and splits functions into methods and static or instance constructors. The
 * class holds no state.
 */
using System;
using EnvDTE;
using EnvDTE80;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Utils;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public static class MulticastAttributesComparer
    {
        /// <summary>
        /// Merges per group. Each group the child sets at least one flag in is kept as is, and each
        /// empty group is copied from the parent. With the default parent All, a child of just
        /// Public comes back as Public plus every flag of the seven other groups, so visibility
        /// stays restricted and everything else is open.
        /// </summary>
        internal static MulticastAttributes OverrideMulticastAttributes(
            MulticastAttributes child,
            MulticastAttributes parent = MulticastAttributes.All)
        {
            MulticastAttributes result = child;

            // A group counts as unspecified only when none of its flags are set. Any single flag
            // in the child replaces the parent's whole group.
            if ((child & MulticastAttributes.AnyImplementation) == 0)
            {
                result |= (parent & MulticastAttributes.AnyImplementation);
            }

            if ((child & MulticastAttributes.AnyScope) == 0)
            {
                result |= (parent & MulticastAttributes.AnyScope);
            }

            if ((child & MulticastAttributes.AnyVirtuality) == 0)
            {
                result |= (parent & MulticastAttributes.AnyVirtuality);
            }

            if ((child & MulticastAttributes.AnyAbstraction) == 0)
            {
                result |= (parent & MulticastAttributes.AnyAbstraction);
            }

            if ((child & MulticastAttributes.AnyVisibility) == 0)
            {
                result |= (parent & MulticastAttributes.AnyVisibility);
            }

            if ((child & MulticastAttributes.AnyLiterality) == 0)
            {
                result |= (parent & MulticastAttributes.AnyLiterality);
            }

            if ((child & MulticastAttributes.AnyGeneration) == 0)
            {
                result |= (parent & MulticastAttributes.AnyGeneration);
            }

            if ((child & MulticastAttributes.AnyParameter) == 0)
            {
                result |= (parent & MulticastAttributes.AnyParameter);
            }

            return result;
        }

        /// <summary>
        /// Translates the element's code-model kind into the matching multicast target. Kinds not
        /// listed map to MulticastTargets.Default.
        /// </summary>
        public static MulticastTargets ToMulticastTarget(
            [Required] this CodeElement codeElement )
        {
            switch (codeElement.GetKindSafe())
            {
                case vsCMElement.vsCMElementInterface:
                    return MulticastTargets.Interface;
                    
                case vsCMElement.vsCMElementClass:
                    return MulticastTargets.Class;
                    
                case vsCMElement.vsCMElementStruct:
                    return MulticastTargets.Struct;
                    
                case vsCMElement.vsCMElementEnum:
                    return MulticastTargets.Enum;
                    
                case vsCMElement.vsCMElementDelegate:
                    return MulticastTargets.Delegate;

                // Functions need a second look at the function kind, because constructors and
                // ordinary methods share the same element kind.
                case vsCMElement.vsCMElementFunction:

                    // Distinguish methods from constructors.
                    var function = (CodeFunction2) codeElement;

                    switch (function.GetFunctionKindSafe())
                    {
                        case vsCMFunction.vsCMFunctionConstructor:

                            // IsShared separates static constructors from instance constructors.
                            if (function.IsShared)
                            {
                                return MulticastTargets.StaticConstructor;
                            }
                            else
                            {
                                return MulticastTargets.InstanceConstructor;
                            }
                            
                        // Any function kind other than constructor, including operators, property
                        // accessors and destructors, is treated as a plain method.
                        default:
                            return MulticastTargets.Method;
                    }
                    
                case vsCMElement.vsCMElementNamespace:
                    // Namespaces map to a raw numeric cast rather than to a named enum member.
                    return (MulticastTargets) 0x4000;
                    
                case vsCMElement.vsCMElementProperty:
                    return MulticastTargets.Property;
                    
                case vsCMElement.vsCMElementEvent:
                    return MulticastTargets.Event;
                    
                case vsCMElement.vsCMElementVariable:
                    return MulticastTargets.Field;
                    
                case vsCMElement.vsCMElementParameter:
                    return MulticastTargets.Parameter;

                default:
                    return MulticastTargets.Default;
            }
        }
        
        /// <summary>
        /// Determines whether a member (or a type) is allowed by
        /// multicast attributes.
        /// </summary>
        public static bool CompareAttributes(MulticastAttributes acceptableAttributes, CodeElement codeElement)
        {
            // Dispatches on Kind directly, unlike ToMulticastTarget, which uses GetKindSafe.
            // Interfaces are not routed to the type check.
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementFunction:
                    return CompareMethodAttributes(acceptableAttributes, (CodeFunction) codeElement);

                case vsCMElement.vsCMElementClass:
                case vsCMElement.vsCMElementDelegate:
                case vsCMElement.vsCMElementEnum:
                case vsCMElement.vsCMElementStruct:
                    return CompareTypeAttributes(acceptableAttributes, (CodeType) codeElement);
                
                case vsCMElement.vsCMElementProperty:
                    return ComparePropertyAttributes(acceptableAttributes, (CodeProperty) codeElement);

                case vsCMElement.vsCMElementEvent:
                    return CompareEventAttributes(acceptableAttributes, (CodeEvent) codeElement);

                case vsCMElement.vsCMElementVariable:
                    return CompareFieldAttributes(acceptableAttributes, (CodeVariable) codeElement);
                    
                // Interfaces, parameters, namespaces and every other kind pass unconditionally.
                default:
                    return true;
            }
        }

     
        /// <summary>
        /// Returns true if the <see cref="CodeFunction"/> does match the 
        /// <see cref="MulticastAttributes"/>.
        /// </summary>
        public static bool CompareMethodAttributes( MulticastAttributes acceptableAttributes,
            CodeFunction candidateMethod)
        {
            // All short-circuits. Otherwise three groups must each accept the method: visibility,
            // scope (static or instance) and abstraction (MustImplement). Virtuality, generation
            // and the other groups are ignored. For example, Public|Instance|NonAbstract accepts a
            // public non-abstract instance method but rejects a private one. An attribute set with
            // no scope flag rejects every method.
            if ( acceptableAttributes == MulticastAttributes.All )
                return true;

            vsCMAccess visibility = candidateMethod.Access;
            if ( CompareAccess(acceptableAttributes, visibility))
            {
                if ( ((acceptableAttributes & MulticastAttributes.Static) != 0 && candidateMethod.IsShared )
                     || ((acceptableAttributes & MulticastAttributes.Instance) != 0 && candidateMethod.IsShared == false)
                     )
                {
                    if (((acceptableAttributes & MulticastAttributes.Abstract) != 0 && candidateMethod.MustImplement)
                        || ((acceptableAttributes & MulticastAttributes.NonAbstract) != 0 && candidateMethod.MustImplement == false)
                        )
                        return true;
                }
            }
            return false;
        }

        private static bool CompareAccess(MulticastAttributes acceptableAttributes, vsCMAccess candidateVisibility)
        {

            // Each visibility flag is compared for equality with exactly one vsCMAccess value. Any
            // other access value, or a combined value other than ProjectOrProtected, yields false
            // even when every visibility flag is set.
            if ( (acceptableAttributes & MulticastAttributes.Internal) != 0 && candidateVisibility == vsCMAccess.vsCMAccessProject
                 || (acceptableAttributes & MulticastAttributes.Public) != 0 && candidateVisibility == vsCMAccess.vsCMAccessPublic
                 || (acceptableAttributes & MulticastAttributes.Protected) != 0 && candidateVisibility == vsCMAccess.vsCMAccessProtected
                 || (acceptableAttributes & MulticastAttributes.InternalOrProtected) != 0 && candidateVisibility == vsCMAccess.vsCMAccessProjectOrProtected
                 || (acceptableAttributes & MulticastAttributes.Private) != 0 && candidateVisibility == vsCMAccess.vsCMAccessPrivate )
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns true if the <see cref="CodeVariable"/> does match the 
        /// <see cref="MulticastAttributes"/>.
        /// </summary>
        public static bool CompareFieldAttributes(MulticastAttributes acceptableAttributes,
            CodeVariable candidateField)
        {
            // Same shape as the method check, but the third group tested is literality instead of
            // abstraction.
            if (acceptableAttributes == MulticastAttributes.All)
                return true;

            vsCMAccess visibility = candidateField.Access;
            if (CompareAccess(acceptableAttributes, visibility))
            {
                if (((acceptableAttributes & MulticastAttributes.Static) != 0 && candidateField.IsShared)
                     || ((acceptableAttributes & MulticastAttributes.Instance) != 0 && candidateField.IsShared == false)
                     )
                {
                    // Constant fields match Literal, and every other field matches NonLiteral.
                    bool candidateIsConstant = candidateField.IsConstant;
                    if (((acceptableAttributes & MulticastAttributes.Literal) != 0 && candidateIsConstant)
                        || ((acceptableAttributes & MulticastAttributes.NonLiteral) != 0 && candidateIsConstant== false)
                        )
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests only the parameter group, and only the flag-based rules below.
        /// </summary>
        public static bool CompareParameterAttributes(MulticastAttributes acceptableAttributes,
            CodeParameter2 candidateParameter)
        {

            // There is no All shortcut here: the test is whether all parameter flags are present,
            // which makes any other groups irrelevant.
            if ((acceptableAttributes & MulticastAttributes.AnyParameter) == MulticastAttributes.AnyParameter)
                return true;

            // An in parameter here means one with neither the ref bit nor the out bit set, so
            // plain by-value parameters match InParameter.
            if ((acceptableAttributes & MulticastAttributes.InParameter) != 0 &&
                (candidateParameter.ParameterKind & (vsCMParameterKind.vsCMParameterKindRef | vsCMParameterKind.vsCMParameterKindOut)) == 0)
            {
                return true;
            }

            // The out and ref tests check bits independently. A parameter whose kind carries both
            // bits satisfies either flag.
            if ((acceptableAttributes & MulticastAttributes.OutParameter) != 0 &&
                (candidateParameter.ParameterKind & vsCMParameterKind.vsCMParameterKindOut) ==
                vsCMParameterKind.vsCMParameterKindOut)
            {
                return true;
            }

            if ((acceptableAttributes & MulticastAttributes.RefParameter) != 0 &&
                (candidateParameter.ParameterKind & vsCMParameterKind.vsCMParameterKindRef) ==
                vsCMParameterKind.vsCMParameterKindRef)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks only visibility and scope. Abstraction, generation and the other groups have no
        /// effect on types.
        /// </summary>
        public static bool CompareTypeAttributes(MulticastAttributes acceptableAttributes,
            CodeType candidateType )
        {
            if (acceptableAttributes == MulticastAttributes.All)
                return true;

            if ( CompareAccess( acceptableAttributes, candidateType.Access ) )
            {
                    bool isStatic;
                    CodeClass2 candidateClass2;
                    // Only classes can be static, read from CodeClass2.IsShared. Delegates, enums
                    // and structs always count as instance types.
                    switch (candidateType.Kind)
                    {
                        case vsCMElement.vsCMElementClass:
                            candidateClass2 = (CodeClass2) candidateType;
                            isStatic = candidateClass2.IsShared;
                            break;

                        case vsCMElement.vsCMElementDelegate:
                        case vsCMElement.vsCMElementEnum:
                        case vsCMElement.vsCMElementStruct:
                            isStatic = false;
                            break;

                        // Interfaces and any other kinds throw here. CompareAttributes never sends
                        // an interface to this method.
                        default:
                            throw new ArgumentOutOfRangeException("candidateType");
                    }

                    // Static classes need the Static flag and all other types need Instance.
                    // Without either flag, every type is rejected.
                    if ( (acceptableAttributes & MulticastAttributes.Static) != 0 && isStatic
                        || (acceptableAttributes & MulticastAttributes.Instance) != 0 && isStatic == false )
                    {
                        return true;
                    }
            }

            return false;
        }

        /// <summary>
        /// There is no All shortcut, so even All rejects an event whose access falls outside the
        /// five values CompareAccess recognizes. The groups tested in order are visibility, scope,
        /// abstraction and virtuality.
        /// </summary>
        public static bool CompareEventAttributes(MulticastAttributes acceptableAttributes,
            CodeEvent candidateEvent)
        {
            if (CompareAccess(acceptableAttributes, candidateEvent.Access))
            {
                if ((acceptableAttributes & MulticastAttributes.Static) != 0 && candidateEvent.IsShared
                     || (acceptableAttributes & MulticastAttributes.Instance) != 0 && candidateEvent.IsShared == false)
                {
                    // Abstraction is read from the Abstract bit of OverrideKind.
                    bool candidateIsAbstract = (candidateEvent.OverrideKind & vsCMOverrideKind.vsCMOverrideKindAbstract) != 0;
                    if ((acceptableAttributes & MulticastAttributes.Abstract) != 0 && candidateIsAbstract ||
                        (acceptableAttributes & MulticastAttributes.NonAbstract) != 0 && candidateIsAbstract == false)
                    {
                        // Virtual means the Virtual or Override bit is set and the Sealed bit is
                        // not. So a sealed override counts as non-virtual and matches only
                        // NonVirtual.
                        bool candidateIsVirtual = (candidateEvent.OverrideKind &
                            (vsCMOverrideKind.vsCMOverrideKindVirtual | vsCMOverrideKind.vsCMOverrideKindOverride)) != 0
                            && (candidateEvent.OverrideKind & vsCMOverrideKind.vsCMOverrideKindSealed) == 0;


                        if ((acceptableAttributes & MulticastAttributes.Virtual) != 0 && candidateIsVirtual ||
                            (acceptableAttributes & MulticastAttributes.NonVirtual) != 0 && candidateIsVirtual == false)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public static bool ComparePropertyAttributes(MulticastAttributes acceptableAttributes,
            CodeProperty candidateProperty)
        {
            // Judges the property by its getter when there is one, otherwise by its setter. The
            // setter's access and modifiers are ignored whenever a getter exists.
            var method = candidateProperty.Getter ?? candidateProperty.Setter;

            // A property with neither accessor never matches.
            if (method == null)
                return false;

            return CompareMethodAttributes(acceptableAttributes, method);
        }
    }
}

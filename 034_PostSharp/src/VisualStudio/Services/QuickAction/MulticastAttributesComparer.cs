/*
 * Maps Visual Studio code-model (EnvDTE) elements to PostSharp multicast targets and tests whether
 * an element falls within a set of MulticastAttributes flags. OverrideMulticastAttributes builds
 * that flag set by filling each attribute group the child leaves empty from a parent set.
 * CompareAttributes then dispatches on the element kind to a per-kind comparer. Each comparer
 * checks access through CompareAccess, then its other groups in a fixed order, and succeeds only
 * if every group it tests has a matching flag. All members are static and share no state.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection.TypeSystem;
using PostSharp.Aspects;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Utils;

using System;
using System.Runtime.CompilerServices;
using EnvDTE80;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    public static class MulticastAttributesComparer
    {
        /// <summary>
        /// Groups that child sets at all are kept exactly as given, even where parent is narrower;
        /// only wholly empty groups are copied from parent. The parent defaults to All, so with no
        /// parent each empty group becomes fully permissive. Example: child = Public, parent = All
        /// gives Public plus every scope, virtuality, abstraction, literality, generation,
        /// implementation and parameter flag from All, so only visibility stays restricted.
        /// </summary>
        internal static MulticastAttributes OverrideMulticastAttributes( MulticastAttributes child, MulticastAttributes parent = MulticastAttributes.All )
        {
            var acceptableAttributes = child;

            // A group counts as unspecified only when none of its bits are set in child; a
            // partially set group is not widened.
            if ( (child & MulticastAttributes.AnyImplementation) == 0 )
            {
                acceptableAttributes |= parent & MulticastAttributes.AnyImplementation;
            }

            if ( (child & MulticastAttributes.AnyScope) == 0 )
            {
                acceptableAttributes |= parent & MulticastAttributes.AnyScope;
            }

            if ( (child & MulticastAttributes.AnyVirtuality) == 0 )
            {
                acceptableAttributes |= parent & MulticastAttributes.AnyVirtuality;
            }

            if ( (child & MulticastAttributes.AnyAbstraction) == 0 )
            {
                acceptableAttributes |= parent & MulticastAttributes.AnyAbstraction;
            }

            if ( (child & MulticastAttributes.AnyVisibility) == 0 )
            {
                acceptableAttributes |= parent & MulticastAttributes.AnyVisibility;
            }

            if ( (child & MulticastAttributes.AnyLiterality) == 0 )
            {
                acceptableAttributes |= parent & MulticastAttributes.AnyLiterality;
            }

            if ( (child & MulticastAttributes.AnyGeneration) == 0 )
            {
                acceptableAttributes |= parent & MulticastAttributes.AnyGeneration;
            }

            // Parameter direction follows the same rule, so a child with no parameter bits
            // inherits parent's parameter flags.
            if ( (child & MulticastAttributes.AnyParameter) == 0 )
            {
                acceptableAttributes |= parent & MulticastAttributes.AnyParameter;
            }

            return acceptableAttributes;

        }

        /// <summary>
        /// Converts the element kind, as read through GetKindSafe, into the MulticastTargets value
        /// for the same construct; any kind not listed gives MulticastTargets.Default.
        /// </summary>
        public static MulticastTargets ToMulticastTarget(
            [Required]
            this EnvDTE.CodeElement codeElement
            )
        {
            switch ( codeElement.GetKindSafe() )
            {
                case EnvDTE.vsCMElement.vsCMElementInterface:
                    return MulticastTargets.Interface;

                case EnvDTE.vsCMElement.vsCMElementClass:
                    return MulticastTargets.Class;

                case EnvDTE.vsCMElement.vsCMElementStruct:
                    return MulticastTargets.Struct;

                case EnvDTE.vsCMElement.vsCMElementEnum:
                    return MulticastTargets.Enum;

                case EnvDTE.vsCMElement.vsCMElementDelegate:
                    return MulticastTargets.Delegate;

                case EnvDTE.vsCMElement.vsCMElementFunction:
                    // Function elements are cast to CodeFunction2 so the function kind can
                    // separate constructors from other methods.
                    CodeFunction2 codeFunction = (CodeFunction2)codeElement;

                    if ( codeFunction.GetFunctionKindSafe() == EnvDTE.vsCMFunction.vsCMFunctionConstructor )
                    {
                        // IsShared distinguishes a static constructor from an instance
                        // constructor; every non-constructor function kind falls through to
                        // Method.
                        if (codeFunction.IsShared)
                        {
                            return MulticastTargets.StaticConstructor;
                        }
                        else
                        {
                            return MulticastTargets.InstanceConstructor;
                        }
                    }
                    else
                    {
                        return MulticastTargets.Method;
                    }
                // Elements of kind Other are mapped to the Assembly target.
                case EnvDTE.vsCMElement.vsCMElementOther:
                    return (MulticastTargets)MulticastTargets.Assembly;

                case EnvDTE.vsCMElement.vsCMElementProperty:
                    return MulticastTargets.Property;

                case EnvDTE.vsCMElement.vsCMElementEvent:
                    return MulticastTargets.Event;

                case EnvDTE.vsCMElement.vsCMElementVariable:
                    return MulticastTargets.Field;

                case EnvDTE.vsCMElement.vsCMElementParameter:
                    return MulticastTargets.Parameter;

                default:
                    return MulticastTargets.Default;
            }
        }


        /// <summary>
        /// Reads Kind directly, unlike ToMulticastTarget, and routes to the comparer for that
        /// construct. Kinds with no comparer here, including interfaces and parameters, return
        /// true, so they are never filtered out by the flags.
        /// </summary>
        public static bool CompareAttributes(MulticastAttributes acceptableAttributes, EnvDTE.CodeElement codeElement)
        {
            switch (codeElement.Kind)
            {
                case EnvDTE.vsCMElement.vsCMElementFunction:
                    return CompareMethodAttributes(acceptableAttributes, (EnvDTE.CodeFunction)codeElement);
                case EnvDTE.vsCMElement.vsCMElementClass:
                case EnvDTE.vsCMElement.vsCMElementDelegate:
                case EnvDTE.vsCMElement.vsCMElementEnum:
                case EnvDTE.vsCMElement.vsCMElementStruct:
                    return CompareTypeAttributes(acceptableAttributes, (EnvDTE.CodeType)codeElement);
                case EnvDTE.vsCMElement.vsCMElementProperty:
                    return ComparePropertyAttributes(acceptableAttributes, (EnvDTE.CodeProperty)codeElement);
                case EnvDTE.vsCMElement.vsCMElementEvent:
                    return CompareEventAttributes(acceptableAttributes, (EnvDTE80.CodeEvent)codeElement);
                case EnvDTE.vsCMElement.vsCMElementVariable:
                    return CompareFieldAttributes(acceptableAttributes, (EnvDTE.CodeVariable)codeElement);
                default:
                    return true;
            }
        }

        /// <summary>
        /// Checks three groups in order: access, staticity (IsShared), then abstractness
        /// (MustImplement). A group with none of its bits set matches nothing, so flags should be
        /// completed with OverrideMulticastAttributes first. Example: for
        /// Public|Instance|NonAbstract, a public static method passes access but fails staticity,
        /// giving false. Virtuality and the other groups are not examined for methods.
        /// </summary>
        public static bool CompareMethodAttributes( MulticastAttributes acceptableAttributes, EnvDTE.CodeFunction candidateMethod )
        {
            if ( acceptableAttributes == MulticastAttributes.All )
                return true;

            var candidateVisibility = candidateMethod.Access;

            if ( !CompareAccess( acceptableAttributes, candidateVisibility ) )
                return false;

            // Compare staticity.
            if ( (acceptableAttributes & MulticastAttributes.Static) != 0 && candidateMethod.IsShared ||
                 (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateMethod.IsShared)
            {
                // Compare abstractness.
                if ((acceptableAttributes & MulticastAttributes.Abstract) != 0 && candidateMethod.MustImplement ||
                    (acceptableAttributes & MulticastAttributes.NonAbstract) != 0 && !candidateMethod.MustImplement)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps each DTE access value to its visibility flag: Project to Internal,
        /// ProjectOrProtected to InternalOrProtected, and Public, Protected and Private to their
        /// namesakes. The value matches if its flag is present. Any other access value returns
        /// false.
        /// </summary>
        private static bool CompareAccess(MulticastAttributes acceptableAttributes, EnvDTE.vsCMAccess candidateVisibility)
        {
            if ( (acceptableAttributes & MulticastAttributes.Internal) != 0 && candidateVisibility == EnvDTE.vsCMAccess.vsCMAccessProject )
                return true;
            else if ( (acceptableAttributes & MulticastAttributes.Public) != 0 && candidateVisibility == EnvDTE.vsCMAccess.vsCMAccessPublic )
                return true;
            else if ( (acceptableAttributes & MulticastAttributes.Protected) != 0 && candidateVisibility == EnvDTE.vsCMAccess.vsCMAccessProtected )
                return true;
            else if ( (acceptableAttributes & MulticastAttributes.InternalOrProtected) != 0 && candidateVisibility == EnvDTE.vsCMAccess.vsCMAccessProjectOrProtected )
                return true;
            else if ( (acceptableAttributes & MulticastAttributes.Private) != 0 && candidateVisibility == EnvDTE.vsCMAccess.vsCMAccessPrivate )
                return true;
            return false;
        }

        /// <summary>
        /// Fields pass through access, then staticity, then literality. A field whose IsConstant is
        /// true counts as Literal, so a const field needs the Literal flag and any other field
        /// needs NonLiteral.
        /// </summary>
        public static Boolean CompareFieldAttributes( MulticastAttributes acceptableAttributes, EnvDTE.CodeVariable candidateField )
        {
            if ( acceptableAttributes == MulticastAttributes.All )
                return true;

            // Compare visibility.

            var candidateVisibility = candidateField.Access;

            if ( !CompareAccess( acceptableAttributes, candidateVisibility ) )
                return false;

            // Compare staticity.
            if ( (acceptableAttributes & MulticastAttributes.Static) != 0 && candidateField.IsShared ||
                (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateField.IsShared )
            {
                var candidateIsLiteral = candidateField.IsConstant;

                // Compare literality
                if ((acceptableAttributes & MulticastAttributes.Literal) != 0 && candidateIsLiteral ||
                    (acceptableAttributes & MulticastAttributes.NonLiteral) != 0 && !candidateIsLiteral)
                {
                    return true;
                }
            }


            return false;
        }

        /// <summary>
        /// Short-circuits only when every parameter-direction bit is set, not when the whole set
        /// equals All. A parameter with neither the out nor the ref kind counts as In. Example: for
        /// OutParameter alone, a ref parameter fails the In test (a ref bit is set) and the Out
        /// test (no out bit), and ref is not accepted, so the result is false. No parameter bits at
        /// all also gives false.
        /// </summary>
        public static bool CompareParameterAttributes( MulticastAttributes acceptableAttributes, CodeParameter2 candidateParameter )
        {
            if ( (acceptableAttributes & MulticastAttributes.AnyParameter) == MulticastAttributes.AnyParameter )
                return true;

            if ( (acceptableAttributes & MulticastAttributes.InParameter) != 0 && (candidateParameter.ParameterKind & (EnvDTE80.vsCMParameterKind.vsCMParameterKindOut | EnvDTE80.vsCMParameterKind.vsCMParameterKindRef)) == 0 )
                return true;

            if ( (acceptableAttributes & MulticastAttributes.OutParameter) != 0 && (candidateParameter.ParameterKind & EnvDTE80.vsCMParameterKind.vsCMParameterKindOut) == EnvDTE80.vsCMParameterKind.vsCMParameterKindOut )
                return true;

            if ( (acceptableAttributes & MulticastAttributes.RefParameter) != 0 && (candidateParameter.ParameterKind & EnvDTE80.vsCMParameterKind.vsCMParameterKindRef) == EnvDTE80.vsCMParameterKind.vsCMParameterKindRef )
                return true;

            return false;
        }

        /// <summary>
        /// Types are checked for access and staticity only. Only classes can be static, read from
        /// CodeClass2.IsShared. Enums, delegates and structs are always treated as instance types,
        /// so they need the Instance flag. Other kinds throw ArgumentOutOfRangeException;
        /// CompareAttributes passes only class, delegate, enum and struct elements here.
        /// </summary>
        public static bool CompareTypeAttributes( MulticastAttributes acceptableAttributes, EnvDTE.CodeType candidateType )
        {
            if ( acceptableAttributes == MulticastAttributes.All )
                return true;

            // Compare visibility.

            if ( CompareAccess( acceptableAttributes, candidateType.Access ) )
            {

                bool candidateIsStatic;

                switch ( candidateType.Kind )
                {
                    case EnvDTE.vsCMElement.vsCMElementClass:
                        candidateIsStatic = ((EnvDTE80.CodeClass2)candidateType).IsShared;
                        break;

                    case EnvDTE.vsCMElement.vsCMElementEnum:
                    case EnvDTE.vsCMElement.vsCMElementDelegate:
                        candidateIsStatic = false;
                        break;

                    case EnvDTE.vsCMElement.vsCMElementStruct:
                        candidateIsStatic = false;
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("candidateType");
                }

                if ( (acceptableAttributes & MulticastAttributes.Static) != 0 && candidateIsStatic ||
                      (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateIsStatic )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike the method, field and type comparers there is no early return for All; every
        /// event goes through access, staticity, abstractness and virtuality in turn. The
        /// abstractness and virtuality tests read bits of OverrideKind.
        /// </summary>
        public static bool CompareEventAttributes( MulticastAttributes acceptableAttributes, EnvDTE80.CodeEvent candidateEvent )
        {
            var candidateVisibility = candidateEvent.Access;

            if ( !CompareAccess( acceptableAttributes, candidateVisibility ) )
                return false;

            if ( (acceptableAttributes & MulticastAttributes.Static) != 0 && candidateEvent.IsShared ||
                 (acceptableAttributes & MulticastAttributes.Instance) != 0 && !candidateEvent.IsShared )
            {
                var candidateIsAbstract = (candidateEvent.OverrideKind & EnvDTE80.vsCMOverrideKind.vsCMOverrideKindAbstract) != 0;
                if ((acceptableAttributes & MulticastAttributes.Abstract) != 0 && candidateIsAbstract ||
                    (acceptableAttributes & MulticastAttributes.NonAbstract) != 0 && !candidateIsAbstract )
                {
                    // An event counts as virtual when it is virtual or override and not sealed. A
                    // sealed override is therefore NonVirtual, while a plain override counts as
                    // Virtual.
                    var candidateIsVirtual = ((candidateEvent.OverrideKind & (EnvDTE80.vsCMOverrideKind.vsCMOverrideKindVirtual | EnvDTE80.vsCMOverrideKind.vsCMOverrideKindOverride)) != 0) &&
                                               ((candidateEvent.OverrideKind & EnvDTE80.vsCMOverrideKind.vsCMOverrideKindSealed) == 0);
                    if ((acceptableAttributes & MulticastAttributes.Virtual) != 0 && candidateIsVirtual ||
                        (acceptableAttributes & MulticastAttributes.NonVirtual) != 0 && !candidateIsVirtual)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A property is judged by its getter, or by its setter when it has no getter, using the
        /// method rules. A property with neither accessor returns false. When a getter exists, the
        /// setter's own access and modifiers are ignored.
        /// </summary>
        public static bool ComparePropertyAttributes( MulticastAttributes acceptableAttributes, EnvDTE.CodeProperty candidateProperty )
        {
            var candidateMethod = candidateProperty.Getter ?? candidateProperty.Setter;

            if ( candidateMethod == null )
                return false;

            return CompareMethodAttributes( acceptableAttributes, candidateMethod );
        }
    }
}

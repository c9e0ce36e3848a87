/*
 * Maps Roslyn symbols onto the multicast target kinds and attribute flags of PostSharp's
 * MulticastTargets and MulticastAttributes, and tests whether a symbol satisfies a given set of
 * MulticastAttributes. ToMulticastTarget classifies a symbol by kind and, for types and methods,
 * by subkind. CompareAttributes dispatches on the symbol kind to a kind-specific checker. Most
 * checkers share the helper CompareAccess and then require each further axis (static/instance,
 * abstract, virtual, literal) to have at least one accepted flag that matches the symbol. The
 * class holds no state, so calls can be made in any order.
 */
using System;
using System.Linq;
using Microsoft.CodeAnalysis;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.SinceVS140.Services
{
    public static class RoslynMulticastComparer
    {
        public static MulticastTargets ToMulticastTarget(this ISymbol symbol)
        {

            // Anything not listed falls through to Default. Examples are aliases, locals, labels
            // and type parameters.
            switch (symbol.Kind)
            {
                case SymbolKind.NamedType:
                    // Module is Visual Basic's Module, treated here as a class. Other type kinds,
                    // such as error types, give Default.
                    switch (((INamedTypeSymbol)symbol).TypeKind)
                    {
                        case TypeKind.Struct:
                            return MulticastTargets.Struct;
                        case TypeKind.Class:
                        case TypeKind.Module:
                            return MulticastTargets.Class;
                        case TypeKind.Enum:
                            return MulticastTargets.Enum;
                        case TypeKind.Interface:
                            return MulticastTargets.Interface;
                        case TypeKind.Delegate:
                            return MulticastTargets.Delegate;
                        default:
                            return MulticastTargets.Default;
                    }

                case SymbolKind.Method:
                    // Only instance and static constructors are singled out. Ordinary methods,
                    // accessors, operators and destructors all map to Method.
                    switch (((IMethodSymbol)symbol).MethodKind)
                    {
                        case MethodKind.Constructor:
                            return MulticastTargets.InstanceConstructor;
                        case MethodKind.StaticConstructor:
                            return MulticastTargets.StaticConstructor;
                        default:
                            return MulticastTargets.Method;
                    }
                case SymbolKind.Namespace:
                    // Namespaces get a raw numeric value cast to MulticastTargets rather than a
                    // named member.
                    return (MulticastTargets) 0x4000;
                case SymbolKind.Parameter:
                    return MulticastTargets.Parameter;
                case SymbolKind.Property:
                    return MulticastTargets.Property;
                case SymbolKind.Event:
                    return MulticastTargets.Event;
                case SymbolKind.Field:
                    return MulticastTargets.Field;

                default:
                    return MulticastTargets.Default;
            }
        }

        public static bool CompareAttributes( MulticastAttributes acceptableAttributes, ISymbol symbol )
        {
            // Each case casts to the interface that Roslyn guarantees for that SymbolKind. Any
            // other kind returns true unfiltered, including parameters, which
            // CompareParameterAttributes would otherwise handle.
            switch (symbol.Kind)
            {
                case SymbolKind.Method:
                    return CompareMethodAttributes( acceptableAttributes, (IMethodSymbol) symbol );
                case SymbolKind.NamedType:
                    return CompareTypeAttributes( acceptableAttributes, (INamedTypeSymbol) symbol );
                case SymbolKind.Property:
                    return ComparePropertyAttributes( acceptableAttributes, (IPropertySymbol) symbol );
                case SymbolKind.Event:
                    return CompareEventAttributes( acceptableAttributes, (IEventSymbol) symbol );
                case SymbolKind.Field:
                    return CompareFieldAttributes( acceptableAttributes, (IFieldSymbol) symbol );
                default:
                    return true;
            }
        }

        public static bool CompareMethodAttributes(MulticastAttributes acceptableAttributes, IMethodSymbol candidateMethod)
        {
            // An exact match with All skips every check. A mask missing even one flag goes through
            // the full chain.
            if (acceptableAttributes == MulticastAttributes.All)
                return true;

            var candidateVisibility = candidateMethod.DeclaredAccessibility;

            if (CompareAccess(acceptableAttributes, candidateVisibility))
            {
                // Each axis passes only if the mask accepts the symbol's side of it. For example,
                // with Public|Instance|NonAbstract|Virtual|NonVirtual, a public static method
                // fails here and returns false.
                if ((((acceptableAttributes & MulticastAttributes.Static) != 0) && candidateMethod.IsStatic) || (((acceptableAttributes & MulticastAttributes.Instance) != 0) && !candidateMethod.IsStatic))
                {
                    if ((((acceptableAttributes & MulticastAttributes.Abstract) != 0) && candidateMethod.IsAbstract) || (((acceptableAttributes & MulticastAttributes.NonAbstract) != 0) && !candidateMethod.IsAbstract))
                    {
                        if ((((acceptableAttributes & MulticastAttributes.Virtual) != 0) && candidateMethod.IsVirtual) || (((acceptableAttributes & MulticastAttributes.NonVirtual) != 0) && !candidateMethod.IsVirtual))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// Each flag matches exactly one Roslyn accessibility. ProtectedAndInternal (private
        /// protected) and NotApplicable match no flag and are always rejected. A mask with no
        /// visibility flags rejects every symbol.
        /// </summary>
        private static bool CompareAccess( MulticastAttributes acceptableAttributes, Accessibility candidateVisibility )
        {
            return
                ( ( acceptableAttributes & MulticastAttributes.Public ) != 0 && candidateVisibility == Accessibility.Public ) ||
                ( ( acceptableAttributes & MulticastAttributes.Internal ) != 0 && candidateVisibility == Accessibility.Internal ) ||
                ( ( acceptableAttributes & MulticastAttributes.Protected ) != 0 && candidateVisibility == Accessibility.Protected ) ||
                ( ( acceptableAttributes & MulticastAttributes.InternalOrProtected ) != 0 && candidateVisibility == Accessibility.ProtectedOrInternal ) ||
                ( ( acceptableAttributes & MulticastAttributes.Private ) != 0 && candidateVisibility == Accessibility.Private );

        }
        
        public static bool CompareFieldAttributes(MulticastAttributes acceptableAttributes, IFieldSymbol candidateField)
        {
            if (acceptableAttributes == MulticastAttributes.All)
                return true;

            var candidateVisibility = candidateField.DeclaredAccessibility;

            if (CompareAccess(acceptableAttributes, candidateVisibility))
            {
                if ((((acceptableAttributes & MulticastAttributes.Static) != 0) && candidateField.IsStatic) || (((acceptableAttributes & MulticastAttributes.Instance) != 0) && !candidateField.IsStatic))
                {
                    // Only compile-time constants count as Literal. Static readonly fields are
                    // NonLiteral.
                    var isConst = candidateField.IsConst;
                    if ((((acceptableAttributes & MulticastAttributes.Literal) != 0) && isConst) || (((acceptableAttributes & MulticastAttributes.NonLiteral) != 0) && !isConst))
                    {
                        return true;
                    }

                }

            }

            return false;
        }

        /// <summary>
        /// Unlike the other checkers, this one has no visibility, static or abstract axes. Only the
        /// parameter's RefKind is tested.
        /// </summary>
        public static bool CompareParameterAttributes( MulticastAttributes acceptableAttributes, IParameterSymbol candidateParameter )
        {
            // Special case when all parameter kinds are accepted:
            if ((acceptableAttributes & (MulticastAttributes.OutParameter | MulticastAttributes.RefParameter | MulticastAttributes.InParameter)) ==
                (MulticastAttributes.OutParameter | MulticastAttributes.RefParameter | MulticastAttributes.InParameter ))
            {
                return true;
            }

            // InParameter here means a plain by-value parameter (RefKind.None), not C#'s 'in'
            // modifier. A RefKind.In parameter matches none of the three single-flag checks below.
            if ( ( ( acceptableAttributes & MulticastAttributes.InParameter )!= 0 && candidateParameter.RefKind == RefKind.None ))
            {
                return true;
            }
            if ( ((acceptableAttributes & MulticastAttributes.OutParameter) != 0 && candidateParameter.RefKind == RefKind.Out))
            {
                return true;
            }
            if ( ((acceptableAttributes & MulticastAttributes.RefParameter) != 0 && candidateParameter.RefKind == RefKind.Ref))
            {
                return true;
            }

            return false;
        }

        public static bool CompareTypeAttributes(MulticastAttributes acceptableAttributes, INamedTypeSymbol candidateType)
        {
            if (acceptableAttributes == MulticastAttributes.All)
                return true;

            var candidateVisibility = candidateType.DeclaredAccessibility;

            if (CompareAccess(acceptableAttributes, candidateVisibility))
            {
                // Only a static class counts as static. Structs, interfaces, enums and delegates
                // are always treated as instance, so a mask with Static but not Instance rejects
                // them.
                var isStatic = candidateType.TypeKind == TypeKind.Class && candidateType.IsStatic;
                if ((((acceptableAttributes & MulticastAttributes.Static) != 0) && isStatic) || (((acceptableAttributes & MulticastAttributes.Instance) != 0) && !isStatic))
                {                    
                    return true;
                }
            }

            return false;
        }

        public static bool CompareEventAttributes(MulticastAttributes acceptableAttributes, IEventSymbol candidateEvent)
        {
            // Events are judged on visibility, static, abstract and virtual like methods. Literal
            // and NonLiteral have no effect.
            var candidateVisibility = candidateEvent.DeclaredAccessibility;

            if (CompareAccess(acceptableAttributes, candidateVisibility))
            {
                if ((((acceptableAttributes & MulticastAttributes.Static) != 0) && candidateEvent.IsStatic) || (((acceptableAttributes & MulticastAttributes.Instance) != 0) && !candidateEvent.IsStatic))
                {
                    if ((((acceptableAttributes & MulticastAttributes.Abstract) != 0) && candidateEvent.IsAbstract) || (((acceptableAttributes & MulticastAttributes.NonAbstract) != 0) && !candidateEvent.IsAbstract))
                    {
                        if ((((acceptableAttributes & MulticastAttributes.Virtual) != 0) && candidateEvent.IsVirtual) || (((acceptableAttributes & MulticastAttributes.NonVirtual) != 0) && !candidateEvent.IsVirtual))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        public static bool ComparePropertyAttributes(MulticastAttributes acceptableAttributes, IPropertySymbol candidateProperty)
        {
            // A property is judged by its getter, or by its setter when there is no getter. The
            // accessor's own accessibility and modifiers decide the result. For example, a public
            // property with a private getter is judged as private.
            var method = candidateProperty.GetMethod ?? candidateProperty.SetMethod;

            // A property with neither accessor is rejected outright.
            if ( method == null )
                return false;

            return CompareMethodAttributes( acceptableAttributes, method );
        }

    }
}

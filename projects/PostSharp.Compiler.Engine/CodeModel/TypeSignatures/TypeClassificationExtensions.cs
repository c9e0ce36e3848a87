/*
 * Answers, with a three-valued result, whether a type signature falls into the requested
 * classifications. The public method strips modifiers and first tests the signature's own
 * structural kind, such as pointer, array, generic instance, intrinsic or generic parameter. It
 * then compares the set of kinds the type could be with the request: a set wholly inside the
 * request gives True, a disjoint set gives False, and an overlap gives Null. That set comes from
 * the signature's shape, from a generic parameter's constraints or from the resolved definition.
 * When nothing resolves, the value-type hint narrows it.
 */
using System.Reflection;
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Tells whether a type signature belongs to a <see cref="TypeClassifications"/> (the older code model's
    /// <c>ITypeSignature.BelongsToClassification</c>, which the method mappings call).
    /// </summary>
    public static class TypeClassificationExtensions
    {
        /// <summary>
        /// <see cref="NullableBool.True"/> when the type surely belongs to one of the classifications of
        /// <paramref name="typeClassification"/>, <see cref="NullableBool.False"/> when it surely does not, and
        /// <see cref="NullableBool.Null"/> when its kind is not known well enough (an unconstrained generic parameter, a
        /// type that cannot be resolved).
        /// </summary>
        public static NullableBool BelongsToClassification( this ITypeSignature type, TypeClassifications typeClassification )
        {
            // Bits outside TypeClassifications.Any are dropped, so extra flags in the argument
            // cannot change the comparisons below.
            TypeClassifications requested = typeClassification & TypeClassifications.Any;
            // Custom modifiers are stripped first, so a modified int32 is classified as a plain
            // int32.
            ITypeSignature naked = type.GetNakedType( TypeNakingOptions.IgnoreModifiers );

            // The kind of the signature itself (a pointer, an array, a generic instance, an intrinsic …).
            TypeClassifications signatureKind = GetSignatureClassification( naked );
            // A structural match answers at once: asking for Array on int[] gives True without
            // looking at the element type.
            if ( ( requested & signatureKind ) != 0 )
            {
                return NullableBool.True;
            }

            // The kinds the type may have (one when it is known, several when it is not).
            TypeClassifications possibleKinds = GetPossibleClassifications( naked );
            // Worked example: an unconstrained generic parameter asked about Class has
            // possibleKinds Struct|Enum|Class|Interface|Delegate, which is neither inside nor
            // disjoint from Class, so the result is Null; asking for all five of those kinds gives
            // True.
            if ( ( possibleKinds & ~requested ) == 0 )
            {
                return NullableBool.True;
            }
            else if ( ( possibleKinds & requested ) == 0 )
            {
                return NullableBool.False;
            }
            else
            {
                return NullableBool.Null;
            }
        }

        /// <summary>
        /// Gives the structural kind of the signature alone; a signature that matches no case gives
        /// None, so it is judged only by its possible kinds.
        /// </summary>
        private static TypeClassifications GetSignatureClassification( ITypeSignature type )
        {
            switch ( type )
            {
                case PointerTypeSignature pointer:
                    return pointer.IsManaged ? TypeClassifications.ManagedPointer : TypeClassifications.NativePointer;
                case MethodPointerTypeSignature _:
                    return TypeClassifications.MethodPointer;
                case ArrayTypeSignature _:
                    return TypeClassifications.Array;
                case BoxedTypeSignature _:
                    return TypeClassifications.Boxed;
                case GenericTypeInstanceTypeSignature _:
                    return TypeClassifications.GenericTypeInstance;
                case IntrinsicTypeSignature _:
                    return TypeClassifications.Intrinsic;
                case IGenericParameter _:
                    return TypeClassifications.GenericParameter;
                default:
                    return TypeClassifications.None;
            }
        }

        /// <summary>
        /// Gives the set of kinds the type may be: one bit when the shape or definition settles it,
        /// several when only constraints or a value-type hint are known.
        /// </summary>
        private static TypeClassifications GetPossibleClassifications( ITypeSignature type )
        {
            switch ( type )
            {
                case PointerTypeSignature pointer:
                    return pointer.IsManaged ? TypeClassifications.ManagedPointer : TypeClassifications.NativePointer;
                case MethodPointerTypeSignature _:
                    return TypeClassifications.MethodPointer;
                case ArrayTypeSignature _:
                    return TypeClassifications.Array;
                case BoxedTypeSignature _:
                    return TypeClassifications.Boxed;
                case GenericTypeInstanceTypeSignature genericInstance:
                    // A generic instance takes the kind of its definition, e.g. List<int> gives
                    // Class and KeyValuePair<int,int> gives Struct.
                    return GetPossibleClassifications( genericInstance.GenericDefinition );
                case IntrinsicTypeSignature intrinsic:
                    // Only object and string count as classes; every other intrinsic, such as
                    // int32, counts as a struct.
                    return intrinsic.IntrinsicType == IntrinsicType.Object || intrinsic.IntrinsicType == IntrinsicType.String
                        ? TypeClassifications.Class
                        : TypeClassifications.Struct;
                case GenericParameterDeclaration genericParameter:
                    // The struct constraint allows Struct or Enum, so asking for Struct alone on
                    // such a parameter gives Null.
                    if ( ( genericParameter.Attributes & GenericParameterAttributes.NotNullableValueTypeConstraint ) != 0 )
                    {
                        return TypeClassifications.Struct | TypeClassifications.Enum;
                    }
                    else if ( ( genericParameter.Attributes & GenericParameterAttributes.ReferenceTypeConstraint ) != 0 )
                    {
                        return TypeClassifications.Class | TypeClassifications.Interface | TypeClassifications.Delegate | TypeClassifications.Array;
                    }

                    return GetUnknownClassifications( null );
                // A generic parameter that is no declaration has no constraints read here, so
                // every value and reference kind stays possible.
                case IGenericParameter _:
                    return GetUnknownClassifications( null );
            }

            TypeDefDeclaration typeDef = type.GetTypeDefinition( BindingOptions.DontThrowException );
            if ( typeDef == null )
            {
                // An unresolved type falls back on the value-type hint: true gives Struct|Enum,
                // false gives Class|Interface|Delegate, null gives all five.
                return GetUnknownClassifications( type.IsValueTypeSafe() );
            }
            else if ( typeDef.IsModuleSpecialType )
            {
                return TypeClassifications.Module;
            }
            else if ( typeDef.IsInterface )
            {
                return TypeClassifications.Interface;
            }
            else if ( typeDef.IsEnum )
            {
                return TypeClassifications.Enum;
            }
            else if ( typeDef.IsValueType )
            {
                return TypeClassifications.Struct;
            }
            else if ( typeDef.BaseType is INamedType baseType && NamedTypeHelper.GetRuntimeName( baseType ) == "System.MulticastDelegate" )
            {
                return TypeClassifications.Delegate;
            }
            else
            {
                return TypeClassifications.Class;
            }
        }

        /// <summary>
        /// Array is in none of these sets, so a type known only by its value-type hint is never
        /// reported as an array.
        /// </summary>
        private static TypeClassifications GetUnknownClassifications( bool? isValueType )
        {
            const TypeClassifications valueTypes = TypeClassifications.Struct | TypeClassifications.Enum;
            const TypeClassifications referenceTypes = TypeClassifications.Class | TypeClassifications.Interface | TypeClassifications.Delegate;

            switch ( isValueType )
            {
                case true:
                    return valueTypes;
                case false:
                    return referenceTypes;
                default:
                    return valueTypes | referenceTypes;
            }
        }
    }
}

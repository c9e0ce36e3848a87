/*
 * Matches compares a type's classification with a requested classification and gives a
 * three-valued answer (True, False or Null), and Merge folds several classifications into one.
 * Matches first handles the NoAutoBoxing case for interfaces and strips flags outside Any. It then
 * checks for an exact match, Any on either side, Module, and the ValueType, ReferenceType and
 * Signature groups in that order.
 */
using System;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Utilities;

internal static class TypeClassificationHelpers
{
    public static NullableBool Matches( TypeClassifications typeClassification, TypeClassifications requestedTypeSpecification )
    {
        // For an Interface with NoAutoBoxing requested, a Class, Struct, ValueType or
        // ReferenceType request yields Null before the flag is stripped; other requests continue
        // to the general checks.
        if ((requestedTypeSpecification & TypeClassifications.NoAutoBoxing) != 0 && typeClassification == TypeClassifications.Interface)
        {
            // Boxing will be avoided.
            switch (requestedTypeSpecification & ~TypeClassifications.NoAutoBoxing)
            {
                case TypeClassifications.Class:
                case TypeClassifications.Struct:
                case TypeClassifications.ValueType:
                case TypeClassifications.ReferenceType:
                    return NullableBool.Null;
            }
        }

        // Keeps only bits inside Any, so flags such as NoAutoBoxing no longer affect the
        // comparisons below.
        requestedTypeSpecification &= TypeClassifications.Any;
        if (requestedTypeSpecification == typeClassification || requestedTypeSpecification == TypeClassifications.Any)
        {
            return NullableBool.True;
        }
        else if (typeClassification == TypeClassifications.Any)
        {
            // A classification of Any is broader than any narrower request, so the result is Null
            // rather than False.
            return NullableBool.Null;
        }
        else if (requestedTypeSpecification == TypeClassifications.Module)
        {
            return (NullableBool)(typeClassification == TypeClassifications.Module);
        }
        else if ((requestedTypeSpecification & TypeClassifications.ValueType) != 0)
        {
            // A request for ValueType itself accepts any classification sharing ValueType bits. A
            // narrower request inside the group gives Null against a plain ValueType and False
            // otherwise. The two groups below follow the same pattern.
            if (requestedTypeSpecification == TypeClassifications.ValueType)
            {
                return (NullableBool)((typeClassification & TypeClassifications.ValueType) != 0);
            }
            else if (typeClassification == TypeClassifications.ValueType)
            {
                return NullableBool.Null;
            }
            else
            {
                return NullableBool.False;
            }
        }
        else if ((requestedTypeSpecification & TypeClassifications.ReferenceType) != 0)
        {
            if (requestedTypeSpecification == TypeClassifications.ReferenceType)
            {
                return (NullableBool)((typeClassification & TypeClassifications.ReferenceType) != 0);
            }
            else if (typeClassification == TypeClassifications.ReferenceType)
            {
                return NullableBool.Null;
            }
            else
            {
                return NullableBool.False;
            }
        }
        else if ((requestedTypeSpecification & TypeClassifications.Signature) != 0)
        {
            if (requestedTypeSpecification == TypeClassifications.Signature)
            {
                return (NullableBool)((typeClassification & TypeClassifications.Signature) != 0);
            }
            else if (typeClassification == TypeClassifications.Signature)
            {
                return NullableBool.Null;
            }
            else
            {
                return NullableBool.False;
            }
        }
        else
        {
            // Reached when the masked request is not Module and shares no bits with the three
            // groups.
            throw ExceptionHelper.CreateInvalidEnumerationValueException( requestedTypeSpecification, "requestedTypeSpecification" );
        }
    }

    /// <summary>
    /// Accumulates into the ref argument. Unknown takes the new value, equal values keep it, and
    /// any disagreement widens to Any, which then stays Any. For example, Class then Struct gives
    /// Any, and Class then Unknown also gives Any.
    /// </summary>
    public static void Merge( ref TypeClassifications typeClassifications, TypeClassifications newTypeClassifications )
    {
        if (typeClassifications == TypeClassifications.Unknown)
        {
            typeClassifications = newTypeClassifications;
        }
        else if (typeClassifications != TypeClassifications.Any && typeClassifications != newTypeClassifications)
        {
            typeClassifications = TypeClassifications.Any;
        }
    }
}

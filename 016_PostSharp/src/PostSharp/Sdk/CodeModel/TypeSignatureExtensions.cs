using System;
using System.Diagnostics;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public static class TypeSignatureExtensions
    {
        /// <summary>
        /// Determines whether the instances of the current class can be assigned to variables of the specified type.
        /// </summary>
        /// <param name="derivedType">A type for which the method is invoked.</param>
        /// <param name="baseType">The type of which reference or value we intend to assign a reference or a value of the current type.</param>
        /// <param name="genericMap">Map used to resolve type instances.</param>
        /// <returns><b>true</b> if assignment is possible, otherwise <b>false</b>.</returns>
        public static bool IsAssignableTo(this ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap)
        {
            return derivedType.GetAssignmentDistance(baseType, genericMap) >= 0;
        }

        /// <summary>
        /// Determines whether the instances of the current class can be assigned to variables of the specified type.
        /// </summary>
        /// <param name="derivedType">A type for which the method is invoked.</param>
        /// <param name="baseType">The type of which reference or value we intend to assign a reference or a value of the current type.</param>
        /// <returns><b>true</b> if assignment is possible, otherwise <b>false</b>.</returns>
        public static bool IsAssignableTo(this ITypeSignature derivedType, ITypeSignature baseType)
        {
            return derivedType.GetAssignmentDistance(baseType) >= 0;
        }

        /// <summary>
        /// Determines whether the instances of the current class can be assigned to variables of the specified type.
        /// </summary>
        /// <param name="derivedType">A type for which the method is invoked.</param>
        /// <param name="baseType">The type of which reference or value we intend to assign a reference or a value of the current type.</param>
        /// <param name="mode">Indicates how the types are related.</param>
        /// <returns><b>true</b> if assignment is possible, otherwise <b>false</b>.</returns>
        internal static bool IsAssignableWithOptions(this ITypeSignature derivedType, ITypeSignature baseType, TypeRelationMode mode)
        {
            return derivedType.GetAssignmentDistanceCore(baseType, derivedType.Module.Cache.IdentityGenericMap, mode) >= 0;
        }

        /// <summary>
        /// Gets the distance between the type and its base type.
        /// </summary>
        /// <param name="derivedType">A type for which the method is invoked.</param>
        /// <param name="baseType">The tested base type.</param>
        /// <returns>The number of levels that <b>derivedType</b> must be stripped in order to obtain type <b>baseType</b>,
        /// or <c>-1</c> if <b>derivedType</b> is not assignable to <b>baseType</b>.</returns>
        public static int GetAssignmentDistance(this ITypeSignature derivedType, ITypeSignature baseType)
        {
            int distance;
            DomainCache cache = derivedType.Module.Domain.Cache;

            if (!cache.TryGetAssignmentDistance(baseType, derivedType, out distance))
            {
                distance = derivedType.GetAssignmentDistance(baseType, derivedType.Module.Cache.IdentityGenericMap);
                cache.AddAssignmentDistance(baseType, derivedType, distance);
            }

            return distance;
        }

        /// <summary>
        /// Gets the distance between the type and its base type.
        /// </summary>
        /// <param name="derivedType">A type for which the method is invoked.</param>
        /// <param name="baseType">The tested base type.</param>
        /// <param name="genericMap">Map used to resolve type instances.</param>
        /// <returns>The number of levels that <b>derivedType</b> must be stripped in order to obtain type <b>baseType</b>,
        /// or <c>-1</c> if <b>derivedType</b> is not assignable to <b>baseType</b>.</returns>
        public static int GetAssignmentDistance(this ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap)
        {
            return derivedType.GetAssignmentDistanceCore(baseType, genericMap, TypeRelationMode.None);
        }

        internal static int GetAssignmentDistanceCore(this ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap, TypeRelationMode mode)
        {
            GenericMap newGenericMap;

            return
                ((ITypeSignatureInternal) derivedType.GetNakedType(TypeNakingOptions.IgnoreOptionalCustomModifiers | TypeNakingOptions.IgnorePinned)).
                    GetAssignmentDistanceCore(
                        baseType.GetNakedType(TypeNakingOptions.IgnoreOptionalCustomModifiers | TypeNakingOptions.IgnorePinned),
                        genericMap,
                        mode,
                        null,
                        out newGenericMap);
        }

        /// <summary>
        /// Determines whether the current type signature can be assigned from a runtime value.
        /// </summary>
        /// <param name="typeSignature"></param>
        /// <param name="value">The runtime value.</param>
        /// <returns></returns>
        public static bool IsAssignableFromRuntimeValue(this ITypeSignature typeSignature, object value)
        {
            if (value == null)
            {
                return typeSignature.IsNullable();
            }
            else
            {
                return typeSignature.IsAssignableFromRuntimeType(value.GetType());
            }
        }

        /// <summary>
        /// Determines whether the current type signature can be assigned from a runtime type.
        /// </summary>
        /// <param name="baseType">The current type.</param>
        /// <param name="derivedRuntimeType">The runtime type.</param>
        /// <returns></returns>
        public static bool IsAssignableFromRuntimeType(this ITypeSignature baseType, Type derivedRuntimeType)
        {
            ITypeSignature derivedType = baseType.Module.FindType(derivedRuntimeType, BindingOptions.DontThrowException);

            if (derivedType == null)
            {
                if (derivedRuntimeType.HasElementType || derivedRuntimeType.ContainsGenericParameters)
                {
                    throw new NotImplementedException(string.Format("Cannot compare to type '{0}': element types not implemented.", derivedRuntimeType));
                }

                if (derivedRuntimeType.BaseType != null && IsAssignableFromRuntimeType(baseType, derivedRuntimeType.BaseType))
                {
                    return true;
                }

                foreach (Type @interface in derivedRuntimeType.GetInterfaces())
                {
                    if (IsAssignableFromRuntimeType(baseType, @interface))
                    {
                        return true;
                    }
                }

                return false;
            }

            return derivedType.IsAssignableTo(baseType);
        }


        /// <summary>
        /// Determines whether the current type signature can be assigned to a runtime type.
        /// </summary>
        /// <param name="derivedType">The current type.</param>
        /// <param name="baseRuntimeType">The runtime type.</param>
        /// <returns></returns>
        public static bool IsAssignableToRuntimeType(this ITypeSignature derivedType, Type baseRuntimeType)
        {
            ITypeSignature baseType = derivedType.Module.FindType(baseRuntimeType, BindingOptions.DontThrowException);
            
            if (baseType == null)
            {
                throw new NotImplementedException(string.Format("Not implemented because '{0}' cannot be mapped.", baseRuntimeType));
            }

            return derivedType.IsAssignableTo(baseType);
        }

        /// <summary>
        /// Determines whether the current type is nullable.
        /// </summary>
        /// <param name="typeSignature"></param>
        /// <returns></returns>
        public static bool IsNullable(this ITypeSignature typeSignature)
        {
            if (typeSignature.BelongsToClassification(TypeClassifications.ReferenceType))
            {
                return true;
            }

            GenericTypeInstanceTypeSignature genericTypeInstance = typeSignature.GetNakedType(TypeNakingOptions.None) as GenericTypeInstanceTypeSignature;

            if (genericTypeInstance == null)
            {
                return false;
            }

            if (((INamed) genericTypeInstance.GenericDefinition).Name == typeof (Nullable<>).FullName)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Gets the naked type of a type signature using <see cref="TypeNakingOptions.None"/>.
        /// </summary>
        /// <returns></returns>
        [DebuggerStepThrough]
        public static ITypeSignature GetNakedType(this ITypeSignature typeSignature)
        {
            return typeSignature.GetNakedType(TypeNakingOptions.None);
        }
    }
}

using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using System;
using System.Globalization;
using System.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Type-kind and assignability queries over type signatures. Most queries first strip wrappers
    /// with GetNakedType, so the naking options passed there decide which wrappers are looked
    /// through.
    /// </summary>
    public static class TypeSignatureExtensions
    {
        public static bool IsIntrinsic(this ITypeSignature typeSignature, IntrinsicType intrinsicType)
        {
            // Custom modifiers are ignored, so an intrinsic type carrying modifiers still matches.
            var intrinsicTypeSignature = typeSignature.GetNakedType(TypeNakingOptions.IgnoreCustomModifiers) as IntrinsicTypeSignature;
            return intrinsicTypeSignature != null && intrinsicTypeSignature.IntrinsicType == intrinsicType;
        }

        public static bool Is<T>(this ITypeSignature typeSignature)
            where T : ITypeSignature
        {
            // The test runs on the naked type, not on the signature as given.
            return typeSignature.GetNakedType(TypeNakingOptions.Default) is T;
        }


        public static bool IsValueType(this ITypeSignature typeSignature)
        {
            // Value throws InvalidOperationException when IsValueTypeSafe returns null, that is
            // when the kind cannot be determined; IsEnum treats the same case as false instead.
            return typeSignature.IsValueTypeSafe().Value;
        }

        public static bool IsEnum(this ITypeSignature typeSignature)
        {
            if (!typeSignature.IsValueTypeSafe().GetValueOrDefault())
            {
                return false;
            }

            var nakedType = typeSignature.GetNakedType(TypeNakingOptions.Default) as IType;

            if (nakedType == null)
            {
                return false;
            }

            // Matches on the name of the definition's base type, so only a type whose direct base
            // is System.Enum counts.
            if (((ITypeSignature)nakedType).GetTypeDefinition(BindingOptions.Default).BaseType is INamedType baseType && ((INamed)baseType).Name == "System.Enum")
            {
                return true;
            }

            return false;
        }

        public static bool IsDelegate(this ITypeSignature typeSignature)
        {
            // Any type assignable to System.Delegate counts, including Delegate itself.
            if (typeSignature.IsAssignableTo(typeSignature.Module.Cache.GetType(typeof(Delegate))))
            {
                return true;
            }

            return false;
        }

        public static bool IsInterface(this IType type)
        {
            // ClassSemanticsMask holds only the Interface bit, so any nonzero result means an
            // interface.
            return (type.Attributes & TypeAttributes.ClassSemanticsMask) != 0;
        }

        public static bool IsInterface(this ITypeSignature typeSignature)
        {
            var nakedType = typeSignature.GetNakedType(TypeNakingOptions.Default);

            switch (nakedType)
            {
                case IType t:
                    return t.IsInterface();

                // A generic instance takes its attributes from its generic definition.
                case GenericTypeInstanceTypeSignature s:
                    return ((IType)s.GenericDefinition).IsInterface();
            }

            return false;
        }

        public static bool IsAbstract(this IType type)
        {
            return (type.Attributes & TypeAttributes.Abstract) != 0;
        }

        public static bool IsAbstract(this ITypeSignature typeSignature)
        {
            var nakedType = typeSignature.GetNakedType(TypeNakingOptions.Default);

            switch (nakedType)
            {
                case IType t:
                    return t.IsAbstract();

                case GenericTypeInstanceTypeSignature s:
                    return ((IType)s.GenericDefinition).IsAbstract();
            }

            return false;
        }

        /// <summary>
        /// By-reference types are represented as managed pointers.
        /// </summary>
        public static bool IsByRef(this ITypeSignature typeSignature)
        {
            return typeSignature.IsPointer(true);
        }

        /// <summary>
        /// A null managed accepts both managed and unmanaged pointers; true or false restricts the
        /// match to that kind.
        /// </summary>
        public static bool IsPointer(
            this ITypeSignature typeSignature,
            bool? @managed = null)
        {
            return typeSignature.IsPointer(@managed, out _);
        }

        public static bool IsPointer(this ITypeSignature typeSignature, bool? @managed, out PointerTypeSignature pointerTypeSignature)
        {
            // Modifiers are stripped first, so a pointer wrapped in modifiers is still found.
            pointerTypeSignature = typeSignature.GetNakedType(TypeNakingOptions.IgnoreModifiers) as PointerTypeSignature;

            if (pointerTypeSignature == null)
                return false;

            if (@managed.HasValue)
            {
                if (pointerTypeSignature.IsManaged != @managed.Value)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool IsAssignableTo(this ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap)
        {
            // A negative distance means not assignable; zero or more means assignable.
            return derivedType.GetAssignmentDistance(baseType, genericMap) >= 0;
        }

        public static bool IsAssignableTo(this ITypeSignature derivedType, ITypeSignature baseType)
        {
            return derivedType.GetAssignmentDistance(baseType) >= 0;
        }

        internal static bool IsAssignableTo(this ITypeSignature derivedType, ITypeSignature baseType, IsAssignableToOptions options)
        {
            // Always uses the identity generic map and does not consult the domain cache.
            return derivedType.GetAssignmentDistance(baseType, derivedType.Module.Cache.IdentityGenericMap, options) >= 0;
        }

        /// <summary>
        /// Only this overload reads and fills the domain cache. The key is the pair (baseType,
        /// derivedType) in that order, and cached values are always computed with the identity
        /// generic map.
        /// </summary>
        public static int GetAssignmentDistance(this ITypeSignature derivedType, ITypeSignature baseType)
        {
            // first, use the cache.
            var cache = derivedType.Module.Domain.Cache;
            int value;
            if (!cache.TryGetTypeAssignmentDistance(baseType, derivedType, out value))
            {
                value = derivedType.GetAssignmentDistance(baseType, derivedType.Module.Cache.IdentityGenericMap);
                cache.AddAssignmentDistance(baseType, derivedType, value);
            }
            return value;
        }

        public static int GetAssignmentDistance(this ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap)
        {
            return derivedType.GetAssignmentDistance(baseType, genericMap, IsAssignableToOptions.Default);
        }

        internal static int GetAssignmentDistance(this ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap,
            IsAssignableToOptions options)
        {
            // No constraint collector is passed, and the resulting generic map is discarded.
            return derivedType.GetAssignmentDistance(baseType, genericMap, options, null, out _);
        }

        /// <summary>
        /// Returns the assignment distance between the types.
        /// </summary>
        /// <returns>The assignment distance (number of conversions required).</returns>
        /// <param name="derivedType">Derived type.</param>
        /// <param name="baseType">Base type.</param>
        internal static int GetAssignmentDistance(this ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap,
            IsAssignableToOptions options, GenericConstraintCollector genericConstraintCollector, out GenericMap derivedGenericMap)
        {
            // To compare, we always need to use non-ReferenceTypeSignatures, that is, not the ones appearing
            // inside custom modifiers nor the ones preceeded by a PointerTypeSignature, because a pointer is a different
            // type.
            var thisType = (ITypeSignatureInternal)derivedType.GetNakedType(TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance);
            // Both sides are naked with the same options, so they are compared in the same form.
            var objectType = baseType.GetNakedType(TypeNakingOptions.Default | TypeNakingOptions.ForAssignmentDistance);

            return thisType.GetAssignmentDistance(objectType, genericMap, options, genericConstraintCollector, out derivedGenericMap);
        }

        /// <summary>
        /// Returns <c>true</c> whether a value of a given runtime type can be assigned to a variable declared with the
        /// current <see cref="ITypeSignature"/>.
        /// </summary>
        public static bool IsAssignableFromRuntimeValue(this ITypeSignature typeSignature, object value)
        {
            // Null is assignable to reference types and to Nullable<T>, never to other value
            // types.
            if (value == null)
            {
                return typeSignature.IsNullable();
            }

            return typeSignature.IsAssignableFromRuntimeType(value.GetType());
        }

        /// <summary>
        /// Returns <c>true</c> if a variable of the current <see cref="ITypeSignature"/> can be assigned a value of a
        /// given run-time type.
        /// </summary>
        public static bool IsAssignableFromRuntimeType(this ITypeSignature baseType, Type derivedRuntimeType)
        {
            var map = baseType.Module;

            // DontThrowException makes an unmapped runtime type come back as null, so it can be
            // handled below.
            var derivedType = map.FindType(derivedRuntimeType, BindingOptions.DontThrowException);
            if (derivedType == null)
            {
                // Arrays, pointers, by-ref types and open generic types cannot be walked through
                // their base types and interfaces, so they throw.
                if (derivedRuntimeType.HasElementType || derivedRuntimeType.ContainsGenericParameters)
                {
                    throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture,
                                                                    "Cannot compare to type '{0}': element types not implemented.",
                                                                    derivedRuntimeType));
                }
                // An unmapped runtime type is assignable if any base type or implemented interface
                // is; the base chain ends where BaseType is null.
                if (derivedRuntimeType.BaseType != null && baseType.IsAssignableFromRuntimeType(derivedRuntimeType.BaseType))
                {
                    return true;
                }
                foreach (var interfaceType in derivedRuntimeType.GetInterfaces())
                {
                    if (baseType.IsAssignableFromRuntimeType(interfaceType))
                    {
                        return true;
                    }
                }

                return false;
            }

            return derivedType.IsAssignableTo(baseType);
        }

        /// <summary>
        /// Returns <c>true</c> if a variable of the current <see cref="ITypeSignature"/> can be assigned to a variable
        /// of a given run-time type.
        /// </summary>
        public static bool IsAssignableToRuntimeType(this ITypeSignature derivedType, Type baseRuntimeType)
        {
            var baseType = derivedType.Module.FindType(baseRuntimeType, BindingOptions.DontThrowException);

            if (baseType == null)
            {
                // Unlike IsAssignableFromRuntimeType, there is no fallback when the runtime type
                // has no mapping.
                throw new NotImplementedException(string.Format(CultureInfo.InvariantCulture, "Not implemented because '{0}' cannot be mapped.", baseRuntimeType));
            }

            return derivedType.IsAssignableTo(baseType);
        }

        public static bool IsNullable(this ITypeSignature typeSignature)
        {
            if (!typeSignature.IsValueType())
            {
                return true;
            }

            // Compared by definition name against typeof(Nullable<>).FullName, that is
            // "System.Nullable`1".
            if (typeSignature.GetNakedType(TypeNakingOptions.None) is GenericTypeInstanceTypeSignature genericInstance &&
                ((INamed)genericInstance.GenericDefinition).Name == typeof(Nullable<>).FullName)
            {
                return true;
            }

            return false;
        }

        public static IType ToType(this ITypeSignature typeSignature)
        {
            // A null signature gives null rather than an exception.
            if (typeSignature == null)
            {
                return null;
            }

            return typeSignature.Module.GetType(typeSignature);
        }

        /// <summary>
        /// Finds a method matching a given method in the current type.
        /// </summary>
        public static GenericMethodReference FindMethod(this ITypeSignature typeSignature, IMethod method)
        {
            return BindingHelper.FindMethod(typeSignature, method);
        }

        /// <summary>
        /// Gets a method bound to the current <see cref="IType"/> or <see cref="ITypeSignature"/>,
        /// or <b>null</b> if no method matching the predicate could be found.
        /// </summary>
        /// <param name="typeSignature">An <see cref="IType"/> or <see cref="ITypeSignature"/> from which to get the
        /// method. The method can this type itself, one of its base type or interfaces.</param>
        /// <param name="methodName">Name of the method.</param>
        /// <param name="methodSignature">Method signature.</param>
        /// <param name="bindingOptions">Binding options.</param>
        /// <returns>The first matching <see cref="GenericMethodReference"/> method, or <b>null</b> if there is no
        /// matching method in the current type of one of its base types or interfaces.</returns>
        public static GenericMethodReference FindMethod(this ITypeSignature typeSignature, string methodName,
                                                        IMethodSignature methodSignature,
                                                        BindingOptions bindingOptions = BindingOptions.Default)
        {
            return BindingHelper.FindMethod(typeSignature, methodName, methodSignature, bindingOptions);
        }
    }
}

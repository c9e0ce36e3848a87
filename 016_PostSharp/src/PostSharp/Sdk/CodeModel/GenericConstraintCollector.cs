/*
 * Gathers pairs of generic parameter and candidate argument while two type signatures are matched,
 * then picks one argument for each parameter. AddDerivedTypeConstraints and
 * AddEqualTypeConstraints strip both types and hand this collector to MatchesConstraint. Pairs can
 * be recorded through TryAddGenericConstraint. The pairs build up in one list for the collector's
 * whole life, so TryResolveConstraint only sees pairs recorded before it is called. Resolution
 * keeps the most derived candidate for a parameter and fails on candidates that are not related by
 * assignability.
 */
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Collects constraints between generic parameters and generic arguments, and uses them to resolve
    /// a generic argument for a generic parameter, so that all types and constraints are satisfied.
    /// </summary>
    public class GenericConstraintCollector
    {
        /// <summary>
        /// Holds every recorded pair in order. A parameter may appear many times, and duplicates
        /// are kept.
        /// </summary>
        ArrayListSlim<KeyValuePair<IGenericParameter, ITypeSignature>> constraints =
            new ArrayListSlim<KeyValuePair<IGenericParameter, ITypeSignature>>();

        internal void RecordConstraintFlags( ITypeSignature genericArgument, GenericParameterAttributes constraint )
        {

        }


        /// <summary>
        /// Records a pair only when the parameter side, once its optional custom modifiers and
        /// pinning are removed, is itself a generic parameter. Otherwise it records nothing and
        /// returns false.
        /// </summary>
        internal bool TryAddGenericConstraint(ITypeSignature genericParameter, ITypeSignature genericArgument,
                                        GenericParameterAttributes constraint = GenericParameterAttributes.None)
        {
            IGenericParameter genericParameterDeclaration
                = genericParameter.GetNakedType(TypeNakingOptions.IgnoreOptionalCustomModifiers |
                                                TypeNakingOptions.IgnorePinned) as IGenericParameter;
            

            if (genericParameterDeclaration != null)
            {
                this.constraints.Add(
                    new KeyValuePair<IGenericParameter, ITypeSignature>(genericParameterDeclaration, genericArgument));

                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches the stripped derived type against the stripped base type for assignability,
        /// passing this collector along. Any non-negative result counts as success.
        /// </summary>
        public bool AddDerivedTypeConstraints(ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap)
        {
            GenericMap resultGenericMap;


            ITypeSignature nakedDerivedType =
                derivedType.GetNakedType(TypeNakingOptions.IgnoreOptionalCustomModifiers | TypeNakingOptions.IgnorePinned);

            ITypeSignature nakedBaseType =
                baseType.GetNakedType(TypeNakingOptions.IgnoreOptionalCustomModifiers | TypeNakingOptions.IgnorePinned);

            int result = ((ITypeSignatureInternal) nakedBaseType).MatchesConstraint(
                nakedDerivedType,
                genericMap, TypeRelationMode.Assignability, this, out resultGenericMap);

            return result >= 0;
        }

        /// <summary>
        /// The operands are reversed compared with AddDerivedTypeConstraints: the derived type is
        /// the receiver. Equivalence succeeds only on a result of exactly zero.
        /// </summary>
        public bool AddEqualTypeConstraints(ITypeSignature derivedType, ITypeSignature baseType, GenericMap genericMap)
        {
            GenericMap resultGenericMap;

            int result =
                ((ITypeSignatureInternal)derivedType.GetNakedType(TypeNakingOptions.IgnoreOptionalCustomModifiers | TypeNakingOptions.IgnorePinned)).MatchesConstraint(
                 baseType.GetNakedType(TypeNakingOptions.IgnoreOptionalCustomModifiers | TypeNakingOptions.IgnorePinned),
                 genericMap, TypeRelationMode.Equivalence, this, out resultGenericMap);

            return result == 0;
        }

        /// <summary>
        /// With no matching pairs this returns true and leaves the argument null.
        /// </summary>
        public bool TryResolveConstraint(GenericParameterDeclaration genericParameter, ModuleDeclaration module, out ITypeSignature genericArgumentType)
        {
            genericArgumentType = null;

            for (int i = 0; i < this.constraints.Count; i++)
            {
                IGenericParameter genericParameterDeclaration = this.constraints[i].Key;

                // Parameters are matched by kind and ordinal, not by reference. Type parameter 0
                // and method parameter 0 are therefore kept apart.
                if (genericParameterDeclaration.Kind == genericParameter.Kind &&
                    genericParameterDeclaration.Ordinal == genericParameter.Ordinal)
                {
                    ITypeSignature newGenericArgument = this.constraints[i].Value.TranslateType(module);

                    if (genericArgumentType == null)
                    {
                        genericArgumentType = newGenericArgument;
                    }
                    else
                    {
                        // This keeps the most derived candidate. For example, Object followed by
                        // String resolves to String, and so does String followed by Object.
                        if (newGenericArgument.IsAssignableTo(genericArgumentType))
                        {
                            genericArgumentType = newGenericArgument;
                        }
                        else if (!genericArgumentType.IsAssignableTo(newGenericArgument))
                        {
                            // There is a conflict.
                            return false;
                        }
                    }
                }
            }

            // The final choice must still meet the parameter's own declared constraints.
            if ( genericArgumentType!= null && !genericParameter.IsValidArgument( genericArgumentType ) )
                return false;

            return true;
        }
    }
}

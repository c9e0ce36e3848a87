using System.Collections.Generic;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A collector of generic variables while traversing a type object model.
    /// </summary>
    public class GenericConstraintCollector
    {
        private ArrayListSlim<KeyValuePair<IGenericParameter, ITypeSignature>> constraints;

        internal bool TryAddConstraint(ITypeSignature genericParameterType, ITypeSignature typeConstraint)
        {
            IGenericParameter genericParameter = genericParameterType.GetNakedType(TypeNakingOptions.Default) as IGenericParameter;
            if (genericParameter != null)
            {
                constraints.Add(new KeyValuePair<IGenericParameter, ITypeSignature>(genericParameter, typeConstraint));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects a type constraint of the form <code>List&lt;!T&gt; : IEnumerable&lt;!T&gt;</code>.
        /// </summary>
        /// <param name="requiredType">The required generic type, which must be a generic definition (e.g. <code>IEnumerable&lt;!T&gt;</code>).</param>
        /// <param name="unresolvedGenericTypeInstance">An unresolved instance of a new instance, containing some generic parameters.</param>
        /// <param name="genericMap">A <see cref="GenericMap"/> to use when mapping free generic parameters.</param>
        /// <returns>
        /// True if the types are compatible, assuming the generic constraint would be satisfied. False if the
        /// types would not be compatible.
        /// </returns>
        public bool AddDerivedTypeConstraints(ITypeSignature requiredType, ITypeSignature unresolvedGenericTypeInstance, GenericMap genericMap)
        {
            ITypeSignature nakedRequiredType = requiredType.GetNakedType(TypeNakingOptions.Default);
            ITypeSignatureInternal r = (ITypeSignatureInternal)unresolvedGenericTypeInstance.GetNakedType(TypeNakingOptions.Default);

            GenericMap resultGenericMap;
            return r.GetAssignmentDistance( nakedRequiredType, genericMap, IsAssignableToOptions.Default, this, out resultGenericMap ) >= 0;
        }

        /// <summary>
        /// Collects a type constraint of the form <code>List&lt;!T&gt; : List&lt;!!T&gt;</code>.
        /// </summary>
        /// <param name="requiredType">The required generic type, which must be a generic definition (e.g. <code>List&lt;!!T&gt;</code>).</param>
        /// <param name="unresolvedGenericTypeInstance">An unresolved instance of a new instance, containing some generic parameters.</param>
        /// <param name="genericMap">A <see cref="GenericMap"/> to use when mapping free generic parameters.</param>
        /// <returns>
        /// True if the types are compatible, assuming the generic constraint would be satisfied. False if the
        /// types would not be compatible.
        /// </returns>
        public bool AddEqualTypeConstraints(ITypeSignature requiredType, ITypeSignature unresolvedGenericTypeInstance, GenericMap genericMap)
        {
            ITypeSignature nakedDerivedType = requiredType.GetNakedType(TypeNakingOptions.Default);
            ITypeSignature unresolvedNakedType = unresolvedGenericTypeInstance.GetNakedType(TypeNakingOptions.Default);

            GenericMap resultGenericMap;
            return ((ITypeSignatureInternal) nakedDerivedType).GetAssignmentDistance(
                       unresolvedNakedType,
                       genericMap,
                       IsAssignableToOptions.RequiresEquality,
                       this, out resultGenericMap) == 0;

        }

        /// <summary>
        /// Given a selection of <see cref="ITypeSignature"/> that are possible intersections of type bounds for a generic variable, choose one of them.
        /// </summary>
        /// <param name="genericParameter">The generic parameter for which we want to resolve the constraints.</param>
        /// <param name="module">The module in which we need to the resolution.</param>
        /// <param name="genericArgumentType">Gets the resolved constraint, or <b>null</b> if no constraint was found.</param>
        /// <returns><b>false</b> if the constraints are inconsistent or the resolved constraint is not a valid argument, otherwise <b>true</b>.</returns>
        public bool TryResolveConstraint(GenericParameterDeclaration genericParameter, ModuleDeclaration module, out ITypeSignature genericArgumentType)
        {
            genericArgumentType = null;

            // Analyze the list of constraints to get the constraints of the current generic parameter.
            int constraintCount = constraints.Count;
            for (int i = 0; i < constraintCount; i++)
            {
                IGenericParameter constrainedGenericParameter = constraints[i].Key;

                if (constrainedGenericParameter.Kind == genericParameter.Kind && constrainedGenericParameter.Ordinal == genericParameter.Ordinal)
                {
                    ITypeSignature candidate = constraints[i].Value.TranslateType(module);

                    if (genericArgumentType == null)
                    {
                        // If we did not find any constraint, take the constraint found for this generic parameter.
                        genericArgumentType = candidate;
                    }
                    else if (candidate.IsAssignableTo(genericArgumentType))
                    {
                        // If the current constraint is more detailed, take the current constraint.
                        genericArgumentType = candidate;
                    }
                    else if (!genericArgumentType.IsAssignableTo(candidate))
                    {
                        // Not assignable => inconsistent.
                        return false;
                    }
                }
            }

            if ( genericArgumentType != null && !genericParameter.IsValidArgument( genericArgumentType ) )
            {
                return false;
            }

            return true;
        }
    }
}

/*
 * Picks, for a value type and an aspect type, the one validation method whose first parameter best
 * accepts the value, and remembers the answer for that pair of types. GetValidateMethod walks the
 * candidates from the enumerator and scores each by the assignment distance from the value type to
 * the method's first parameter type. It keeps only the lowest-scoring candidates and breaks ties
 * by the ordinal each candidate came with. Generic method definitions are first closed over the
 * method type arguments that the constraint collector infers. A null result means that no
 * candidate fits or that a tie could not be broken.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.AspectWeaver
{
    internal struct LocationValidationMethodResolver
    {
        private readonly ILocationValidationMethodEnumerator methodEnumerator;
        /// <summary>
        /// Results are keyed by value type and aspect type, null results included;
        /// valueParentGenericContext is not part of the key, so a later call with the same two
        /// types gets the first answer whatever its context.
        /// </summary>
        private readonly Dictionary<MethodMapKey, IMethod> validateMethodsMap;

        public LocationValidationMethodResolver(ILocationValidationMethodEnumerator methodEnumerator)
        {
            this.methodEnumerator = methodEnumerator;
            this.validateMethodsMap = new Dictionary<MethodMapKey, IMethod>();
        }

        public IMethod GetValidateMethod(ITypeSignature valueType, ITypeSignature aspectType, GenericMap valueParentGenericContext)
        {
            List<(IMethod, int)> correctValidateMethods = new List<(IMethod, int)>();
            IMethod validateMethod = null;
            MethodMapKey key = new MethodMapKey(valueType, aspectType);
            // A cached null is returned too, so a pair that found no method is not searched again.
            if (this.validateMethodsMap.TryGetValue(key, out validateMethod))
            {
                return validateMethod;
            }

            int selectedCost = int.MaxValue;

            foreach ((GenericMethodReference methodRef, int ordinal) in methodEnumerator.GetValidateMethods())
            {
                IMethod candidateMethod = methodRef.GetInstance(aspectType);
                int cost;
                if (methodRef.Method.IsGenericDefinition)
                {
                    ITypeSignature methodParamType = candidateMethod.GetParameterType(0).TranslateType(valueType.Module);

                    GenericConstraintCollector collector = new GenericConstraintCollector();
                    // The code treats a negative distance as no match; the call also fills the
                    // collector with what the method's generic parameters must be for the value
                    // type to fit.
                    cost = valueType.GetAssignmentDistance(methodParamType, valueParentGenericContext, IsAssignableToOptions.RequiresSameSign, collector, out var mapping);
                    if (cost >= 0)
                    {
                        var resolvedParameters = new ITypeSignature[methodRef.Method.GenericParameters.Count];
                        for (int i = 0; i < resolvedParameters.Length; i++)
                        {
                            var genericParam = methodRef.Method.GenericParameters[i];
                            // Every method generic parameter must resolve to a type; one left
                            // unresolved or resolved to null turns the candidate into a non-match.
                            if (!collector.TryResolveConstraint(genericParam, valueType.Module, out var genericParamType) || genericParamType == null)
                            {
                                cost = -1;
                                break;
                            }

                            resolvedParameters[i] = genericParamType;
                        }

                        if (cost >= 0)
                        {
                            // Pairs the aspect type's generic context with the inferred method
                            // arguments, so the candidate is re-instanced as a closed method in
                            // the value's module.
                            var concreteMap = new GenericMap(valueType.Module, aspectType.GetGenericContext(GenericContextOptions.None), resolvedParameters);

                            candidateMethod = methodRef.GetInstance(valueType.Module, concreteMap);
                        }
                    }
                }
                else
                {
                    ITypeSignature methodParamType;
                    // A non-generic method can still use generic arguments of its declaring
                    // aspect; these are mapped through the reference's own map applied to the
                    // aspect's context before the parameter type is read.
                    if (candidateMethod.ReferencesAnyGenericArgument())
                    {
                        var genericMap = methodRef.GenericMap;
                        GenericMap aspectGenericContext = genericMap.Apply(aspectType.GetGenericContext(GenericContextOptions.None));

                        methodParamType = candidateMethod.MapGenericArguments(aspectGenericContext).GetParameterType(0).TranslateType(valueType.Module);
                    }
                    else
                    {
                        methodParamType = candidateMethod.GetParameterType(0).TranslateType(valueType.Module);
                    }

                    cost = valueType.GetAssignmentDistance(methodParamType, valueParentGenericContext, IsAssignableToOptions.RequiresSameSign);
                }

                // Only the lowest cost survives: a higher cost is skipped, an equal cost joins the
                // tied list, and a lower cost or the first match clears the list and starts it
                // over.
                if (cost >= 0)
                {
                    if (selectedCost < int.MaxValue)
                    {
                        if (selectedCost < cost)
                        {
                            continue;
                        }
                        else if (selectedCost == cost)
                        {
                            correctValidateMethods.Add((candidateMethod, ordinal));
                            continue;
                        }
                    }

                    selectedCost = cost;
                    correctValidateMethods.Clear();
                    correctValidateMethods.Add((candidateMethod, ordinal));
                }
            }

            if (correctValidateMethods.Count == 1)
            {
                validateMethod = correctValidateMethods[0].Item1;
            }
            else if (correctValidateMethods.Count > 1)
            {
                // Ties fall back to the lowest ordinal: cost 1 at ordinal 3 and cost 1 at ordinal
                // 1 give the method with ordinal 1, but if the two lowest ordinals are equal the
                // result stays null.
                correctValidateMethods.Sort((m1, m2) =>
                    m1.Item2.CompareTo(m2.Item2));

                if (correctValidateMethods[0].Item2 != correctValidateMethods[1].Item2)
                {
                    validateMethod = correctValidateMethods[0].Item1;
                }
            }

            validateMethodsMap.Add(key, validateMethod);
            return validateMethod;
        }

        /// <summary>
        /// Equality relies on the type signatures' own Equals and GetHashCode, so distinct
        /// signature objects that compare equal share one cache entry.
        /// </summary>
        private struct MethodMapKey : IEquatable<MethodMapKey>
        {
            private readonly ITypeSignature valueType;
            private readonly ITypeSignature aspectType;

            public MethodMapKey(ITypeSignature valueType, ITypeSignature aspectType)
            {
                this.valueType = valueType;
                this.aspectType = aspectType;
            }

            public bool Equals(MethodMapKey other)
            {
                return valueType.Equals(other.valueType) &&
                    aspectType.Equals(other.aspectType);
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }

                return obj is MethodMapKey key && Equals(key);
            }

            public override int GetHashCode()
            {
                return valueType.GetHashCode() * 397 ^ aspectType.GetHashCode();
            }
        }
    }
}

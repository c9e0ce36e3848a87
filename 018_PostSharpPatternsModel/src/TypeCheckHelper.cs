/*
 * Recognizes the standard mutable collection types that are not dynamically advisable: constructed
 * List, Collection, ObservableCollection, Dictionary and HashSet. Matching is by generic
 * definition, so subclasses and non-generic types give false.
 */
using PostSharp.Reflection;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PostSharp.Patterns.Model
{
    [ExplicitCrossPackageInternal]
    static class TypeCheckHelper
    {
        public static bool IsNonAdvisableCollection(Type type)
        {
            if (type.IsGenericType())
            {
                var genericDefinition = type.GetGenericTypeDefinition();
                return genericDefinition == typeof(List<>) ||
                       genericDefinition == typeof(Collection<>) ||
                       genericDefinition == typeof(ObservableCollection<>) ||
                       genericDefinition == typeof(Dictionary<,>) ||
                       genericDefinition == typeof(HashSet<>);

            }

            return false;
        }
    }
}

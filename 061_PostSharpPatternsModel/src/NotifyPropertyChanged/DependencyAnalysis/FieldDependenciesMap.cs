/*
 * Holds one shared map from field identifiers to the property paths that depend on them, and grows
 * it with a lock-free copy-on-write loop. Each merge copies the current dictionary, adds the new
 * keys to the copy and swaps the reference in; the field stays null until the first merge.
 */
using PostSharp.Reflection;
using System.Collections.Generic;
using System.Threading;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    internal static class FieldDependenciesMap
    {
        private static volatile Dictionary<DeclarationIdentifier,List<PropertyPath>> fieldDependentProperties;
        public static Dictionary<DeclarationIdentifier, List<PropertyPath>> FieldDependentProperties { get { return fieldDependentProperties; } }
        

        public static void AddValues(Dictionary<DeclarationIdentifier, List<PropertyPath>> newValues)
        {
            while (true)
            {
                // Copy-on-write
                var oldValue = fieldDependentProperties;
                var newValue = oldValue != null ? new Dictionary<DeclarationIdentifier, List<PropertyPath>>(oldValue) : new Dictionary<DeclarationIdentifier, List<PropertyPath>>();
                foreach (var pair in newValues)
                {
                    // Keys already present keep their stored list, so merging the same key twice
                    // leaves the first value in place.
                    if (!newValue.ContainsKey(pair.Key))
                    {
                        newValue.Add(pair.Key, pair.Value);
                    }
                }

                // If another thread published a different dictionary after oldValue was read, the
                // exchange fails and the loop retries with a fresh copy, so no merge is lost.
                if (Interlocked.CompareExchange(ref fieldDependentProperties, newValue, oldValue) == oldValue)
                {
                    break;
                }
            }
        }
    }
}

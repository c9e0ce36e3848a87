/*
 * Works out, for any type, whether it counts as immutable and whether it holds object references,
 * and caches one TypePredicates per type. GetTypePredicates first looks for
 * AssumeImmutableAttribute on the type itself, then falls back to ScanAssemby, which copies the
 * assembly-level attribute targets into a shared dictionary once per assembly. Reference types get
 * their immutability from that attribute alone. Enums and System-namespace value types of the core
 * library count as immutable and reference-free. Other structs are judged by their declared
 * instance fields, recursing into nested struct fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;
using PostSharp.Patterns.Threading.Primitives;

namespace PostSharp.Patterns.Threading
{
    static class TypeAnalyzer
    {
        /// <summary>
        /// Writes happen only under a lock on this set; an assembly is added only after all of its
        /// attribute targets are registered.
        /// </summary>
        private static readonly HashSet<Assembly> processedAssemblies = new HashSet<Assembly>();
        private static readonly PortableConcurrentDictionary<Type, bool> assumedImmutableTypes = new PortableConcurrentDictionary<Type, bool>();
        private static readonly PortableConcurrentDictionary<Type, TypePredicates> cache = new PortableConcurrentDictionary<Type, TypePredicates>();

        private static void ScanAssemby(Assembly assembly)
        {
            if (processedAssemblies.Contains(assembly))
                return;

            lock (processedAssemblies)
            {
                // The check is repeated under the lock so that two threads racing past the
                // unlocked check scan an assembly only once.
                if (processedAssemblies.Contains(assembly))
                    return;

                foreach (AssumeImmutableAttribute attribute in assembly.GetCustomAttributes(typeof(AssumeImmutableAttribute), false))
                {
                    if (attribute.TargetType != null)
                    {
                        assumedImmutableTypes.TryAdd(attribute.TargetType, true);
                    }
                }

                processedAssemblies.Add(assembly);
            }
        }

        public static TypePredicates GetTypePredicates(Type type)
        {
            TypePredicates result;
            // Two threads may compute the same type at once; both get equal results and the later
            // write overwrites the entry.
            if (!cache.TryGetValue(type, out result))
            {
                bool isMutable;
                bool hasReference;

                bool isImmutable = type.GetCustomAttributes(typeof(AssumeImmutableAttribute), false).Length > 0;
                if (!isImmutable)
                {
                    ScanAssemby(type.GetAssembly());
                    isImmutable = assumedImmutableTypes.ContainsKey(type);
                }


                // For reference types no fields are inspected, and hasReference is always true.
                if (!type.IsValueType)
                {
                    isMutable = !isImmutable;
                    hasReference = true; // but cannot be stack-bound
                }
                else if (type.IsEnum || (type.GetAssembly() == typeof(int).GetAssembly() && type.Namespace == "System"))
                {
                    isMutable = false;
                    hasReference = false;
                }
                else
                {
                    isMutable = false;
                    hasReference = false;

                    TypePredicates fieldTypePredicates;
                    foreach (FieldInfo field in type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        // Any field without readonly makes the struct mutable.
                        if ((field.Attributes & FieldAttributes.InitOnly) == 0)
                            isMutable = true;

                        // String fields do not count as references. Any other reference-type field
                        // sets hasReference, and if that field's type is not sealed the struct is
                        // also marked mutable.
                        if (!field.FieldType.IsValueType && field.FieldType != typeof(string))
                        {
                            hasReference = true;
                            if (!field.FieldType.IsSealed)
                                isMutable = true;
                        }
                        // Once both flags are true no later field can change the result, so the
                        // loop stops early.
                        if (isMutable)
                        {
                            if (hasReference)
                                break;
                        }

                        // Nested non-primitive structs are analysed recursively and their flags
                        // are OR-ed in. For example, a readonly field of a struct that has a
                        // non-readonly int turns isMutable true.
                        if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive)
                        {
                            fieldTypePredicates = GetTypePredicates(field.FieldType);
                            isMutable |= !fieldTypePredicates.IsImmutable;
                            hasReference |= fieldTypePredicates.HasReference;
                        }
                        if (isMutable)
                        {
                            if (hasReference)
                                break;
                        }
                    }
                }

                // The computed mutability is stored negated as IsImmutable.
                result = new TypePredicates(!isMutable, hasReference);

                cache[type] = result;
            }



            return result;
        }
    }


    /// <summary>
    /// Read-only pair of flags produced and cached by TypeAnalyzer.GetTypePredicates.
    /// </summary>
    class TypePredicates
    {
        private readonly bool isImmutable;
        private readonly bool hasReference;

        internal TypePredicates(bool isImmutable, bool hasReference)
        {
            this.isImmutable = isImmutable;
            this.hasReference = hasReference;
        }

        public bool IsImmutable
        {
            get { return this.isImmutable; }
        }

        public bool HasReference
        {
            get { return this.hasReference; }
        }
    }
}

/*
 * Reflection checks for whether a type is serializable or a data contract, plus a shared table
 * that attaches SerializationInfo to objects.
 */
namespace PostSharp.Patterns.Utilities
{
    using ExplicitCrossPackageInternal;
    using PostSharp.Reflection;
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;

    [ExplicitCrossPackageInternal]
    static class SerializationHelpers
    {
        private static ConditionalWeakTable<Object, SerializationInfo> serializationInfoTable;

        /// <summary>
        /// The table is created on first read. If threads race, CompareExchange keeps only the
        /// first table stored and discards the others, and every caller reads the field back, so
        /// all see the same table. The weak table does not keep its keys alive.
        /// </summary>
        internal static ConditionalWeakTable<object, SerializationInfo> SerializationInfoTable
        {
            get
            {
                if (serializationInfoTable == null)
                {
                    var table = new ConditionalWeakTable<object, SerializationInfo>();
                    System.Threading.Interlocked.CompareExchange(
                        ref SerializationHelpers.serializationInfoTable, table, null);
                }

                return serializationInfoTable;
            }
        }

        public static bool IsSerializable( this Type type )
        {
            return type.IsSerializable;
        }

        /// <summary>
        /// Matches attributes by their full type name string rather than by type identity, so any
        /// attribute with that full name counts.
        /// </summary>
        public static bool IsDataContract(this Type type)
        {
            foreach (var customAttributeData in type.GetCustomAttributesData())
            {
                if (ReflectionApiWrapper.GetAttributeType(customAttributeData).FullName == "System.Runtime.Serialization.DataContractAttribute")
                {
                    return true;
                }
            }

            return false;
        }
    }
}

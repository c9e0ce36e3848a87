/*
 * Caches location records per pair of generic type instance and location name in a concurrent
 * dictionary. Records are created through a factory given as a type parameter, and the store
 * builds that factory with new(). The two factory classes let the same store produce either
 * FieldLocationRecord or PropertyLocationRecord. Get only looks up and returns null on a miss.
 * GetOrAdd builds a record on a miss and returns what the dictionary's own GetOrAdd yields, so a
 * record already stored for that key by another caller takes the place of the one just built.
 */
using System;
using System.Collections.Concurrent;
using PostSharp.Aspects;
using PostSharp.Patterns.Threading.Primitives;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    internal class FieldLocationRecordStoreFactory : ILocationRecordStoreFactory<FieldLocationRecord>
    {
        public FieldLocationRecord Create(
            Type genericTypeInstance,
            string locationName,
            DeclarationIdentifier declarationIdentifier,
            Type locationType,
            Type declaringType,
            ILocationBinding locationBinding)
        {
            return new FieldLocationRecord(genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding);
        }
    }

    internal class PropertyLocationRecordStoreFactory : ILocationRecordStoreFactory<PropertyLocationRecord>
    {
        public PropertyLocationRecord Create(
            Type genericTypeInstance,
            string locationName,
            DeclarationIdentifier declarationIdentifier,
            Type locationType,
            Type declaringType,
            ILocationBinding locationBinding)
        {
            return new PropertyLocationRecord(genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding);
        }
    }
    /// <summary>
    /// The record type and its factory are paired through the factory's interface, so TFactory must
    /// create exactly TRecord.
    /// </summary>
    internal class LocationRecordStore<TRecord, TFactory>
        where TRecord : LocationRecord where TFactory : ILocationRecordStoreFactory<TRecord>, new()
    {
        private readonly PortableConcurrentDictionary<KeyPair, TRecord> recordMap;
        private readonly TFactory factory;

        /// <summary>
        /// The hash is computed once at construction. Equality compares the type by reference and
        /// the name with string ==, which is ordinal and so matches the ordinal hash.
        /// </summary>
        private struct KeyPair : IEquatable<KeyPair>
        {
            private readonly Type genericTypeInstance;
            private readonly string locationName;
            private readonly int hashCode;

            public KeyPair(Type genericTypeInstance, string locationName)
            {
                this.genericTypeInstance = genericTypeInstance;
                this.locationName = locationName;
                // A null genericTypeInstance throws NullReferenceException, and a null
                // locationName makes StringComparer.Ordinal.GetHashCode throw
                // ArgumentNullException. Both key parts must be non-null.
                this.hashCode = this.genericTypeInstance.GetHashCode() * 31 + StringComparer.Ordinal.GetHashCode(this.locationName);
            }

            public override bool Equals(object obj)
            {
                if (obj is KeyPair other)
                    return Equals(other);
                else
                    return false;
            }

            public bool Equals(KeyPair other)
            {
                return other.genericTypeInstance == this.genericTypeInstance && other.locationName == this.locationName;
            }

            public override int GetHashCode()
            {
                return this.hashCode;
            }

            
        }

        public LocationRecordStore()
        {
            recordMap = new PortableConcurrentDictionary<KeyPair, TRecord>();
            factory = new TFactory();
        }

        /// <summary>
        /// On a miss, out var record holds default(TRecord), which is null because TRecord is a
        /// class.
        /// </summary>
        public TRecord Get(Type genericTypeInstance, string locationName)
        {
            recordMap.TryGetValue(new KeyPair(genericTypeInstance, locationName), out var record);
            return record;
        }

        public TRecord GetOrAdd(
            Type genericTypeInstance,
            string locationName,
            DeclarationIdentifier declarationIdentifier,
            Type locationType,
            Type declaringType,
            ILocationBinding locationBinding)
        {
            var keyPair = new KeyPair(genericTypeInstance, locationName);
            // This fast path skips building a record when the key is already cached.
            if (!recordMap.TryGetValue(keyPair, out var record))
            {
                // The arguments other than the key only matter on first creation. A later call
                // with the same type and name gets the earlier record, even if it passes a
                // different identifier, type or binding.
                record = factory.Create(
                    genericTypeInstance,
                    locationName,
                    declarationIdentifier,
                    locationType,
                    declaringType,
                    locationBinding);

                record = recordMap.GetOrAdd(keyPair, record);
            }

            return record;
        }
    }
}

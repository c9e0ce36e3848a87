/*
 * Caches location metadata records, one per pair of generic type instance and location name, in a
 * concurrent dictionary. Records are built by a factory chosen through a type parameter, so the
 * same store can hold either FieldLocationRecord or PropertyLocationRecord instances.
 * LocationRecord captures the location's name, types, declaration and binding. It also derives,
 * once per record, a property path from the name and two reflection flags. Get only looks up,
 * while GetOrAdd builds a record on a miss.
 */
namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    using System;
    using PostSharp.Aspects;
    using PostSharp.Patterns.Threading.Primitives;
    using PostSharp.Reflection;

    /// <summary>
    /// Every property has a private setter and is assigned only in the constructor, so a record
    /// does not change after it is built.
    /// </summary>
    internal class LocationRecord
    {
        internal Type GenericTypeInstance { get; private set; }

        internal string LocationName { get; private set; }

        internal DeclarationIdentifier DeclarationIdentifier { get; private set; }

        internal PropertyPath LocationPath { get; private set; }

        internal Type LocationType { get; private set; }
        
        internal bool LocationTypeIsValueType { get; private set; }

        internal Type DeclaringType { get; private set; }

        internal bool DeclaringTypeIsGenericType { get; private set; }

        internal ILocationBinding LocationBinding { get; private set; }

        public LocationRecord(Type genericTypeInstance, string locationName, DeclarationIdentifier declarationIdentifier, Type locationType, Type declaringType, ILocationBinding binding)
        {
            this.GenericTypeInstance = genericTypeInstance;
            this.LocationName = locationName;
            this.DeclarationIdentifier = declarationIdentifier;
            // The path is built from the location name alone.
            this.LocationPath = new PropertyPath(locationName);
            this.LocationType = locationType;
            this.DeclaringType = declaringType;
            this.LocationBinding = binding;
            // Both flags are computed here once, so readers of a cached record avoid repeating the
            // reflection queries.
            this.LocationTypeIsValueType = ReflectionApiWrapper.IsValueType(this.LocationType);
            this.DeclaringTypeIsGenericType = ReflectionApiWrapper.IsGenericType(declaringType);
        }
    }

    internal class FieldLocationRecordStoreFactory : ILocationRecordStoreFactory<FieldLocationRecord>
    {
        public FieldLocationRecord Create(Type genericTypeInstance, string locationName, DeclarationIdentifier declarationIdentifier, Type locationType, Type declaringType, ILocationBinding locationBinding)
        {
            return new FieldLocationRecord(genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding);
        }
    }

    internal class PropertyLocationRecordStoreFactory : ILocationRecordStoreFactory<PropertyLocationRecord>
    {
        public PropertyLocationRecord Create(Type genericTypeInstance, string locationName, DeclarationIdentifier declarationIdentifier, Type locationType, Type declaringType, ILocationBinding locationBinding)
        {
            return new PropertyLocationRecord(genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding);
        }
    }

    internal class LocationRecordStore<TRecord, TFactory> where TRecord : LocationRecord
                                                    where TFactory : ILocationRecordStoreFactory<TRecord>, new()
    {
        private PortableConcurrentDictionary<KeyPair, TRecord> recordMap = new PortableConcurrentDictionary<KeyPair, TRecord>();
        private readonly TFactory factory;

        public LocationRecordStore()
        {
            // The new() constraint guarantees this succeeds. It has the same effect as new
            // TFactory().
            this.factory = Activator.CreateInstance<TFactory>();
        }

        public TRecord Get(Type genericTypeInstance, string locationName)
        {
            TRecord record;
            // On a miss the out value is default(TRecord), which is null because TRecord is a
            // class, so callers must handle null.
            this.recordMap.TryGetValue(new KeyPair(genericTypeInstance, locationName), out record);
            return record;
        }
        public TRecord GetOrAdd(Type genericTypeInstance, string locationName, DeclarationIdentifier declarationIdentifier, Type locationType, Type declaringType, ILocationBinding locationBinding)
        {
            var key = new KeyPair(genericTypeInstance, locationName);
            TRecord record;

            // Checking first avoids calling the factory on every hit. When a record already
            // exists, every argument except the two key values is ignored.
            if (!this.recordMap.TryGetValue(key, out record))
            {
                record = this.factory.Create(genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding);
                // The dictionary's returned value replaces the freshly built record. If another
                // caller stored a record between the check and this call, the result follows the
                // dictionary rather than this caller's new record.
                record = this.recordMap.GetOrAdd(key, record);
            }
            
            return record;
        }

        /// <summary>
        /// Value key for the cache. Its hash is computed once at construction, because lookups may
        /// happen often.
        /// </summary>
        private struct KeyPair
        {
            private readonly Type genericTypeInstance;
            private readonly string locationName;
            private readonly int hashCode;

            public KeyPair(Type genericTypeInstance, string locationName)
            {
                this.genericTypeInstance = genericTypeInstance;
                this.locationName = locationName;
                // Neither the type nor the name may be null, or GetHashCode throws. Example: type
                // hash 7 and name hash 3 give 7 * 31 + 3 = 220.
                hashCode = this.genericTypeInstance.GetHashCode() * 31 + this.locationName.GetHashCode();
            }

            public override bool Equals(object obj)
            {
                if (!(obj is KeyPair)) return false;

                var other = (KeyPair) obj;

                // Types compare by reference through Type equality, and names compare by string
                // value. The fields used here are the same ones that feed the hash, so equal keys
                // hash alike.
                return other.genericTypeInstance == this.genericTypeInstance
                        && other.locationName == this.locationName;
            }

            public override int GetHashCode()
            {
                return hashCode;
            }
        }
    }
}

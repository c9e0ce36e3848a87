/*
 * Caches field and property location records keyed by a generic type instance and a location name,
 * in two separate dictionaries so that a field and a property with the same name never collide.
 * GetField and GetProperty look a pair up, while AddField and AddProperty build a record from the
 * given declaration data, store it and return it. Since the Add methods throw on a pair already
 * stored, a caller checks with the matching Get method before adding.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    internal class LocationRecordStore
    {
        /// <summary>
        /// Keys are Tuple instances, which compare by their items, so a new tuple built from the
        /// same type and name finds the stored entry.
        /// </summary>
        private readonly Dictionary<Tuple<Type, string>, FieldLocationRecord> fieldRecordMap;
        private readonly Dictionary<Tuple<Type, string>, PropertyLocationRecord> propertyRecordMap;

        public LocationRecordStore()
        {
            this.fieldRecordMap = new Dictionary<Tuple<Type, string>, FieldLocationRecord>();
            this.propertyRecordMap = new Dictionary<Tuple<Type, string>, PropertyLocationRecord>();
        }

        public FieldLocationRecord GetField( Type genericTypeInstance, string locationName )
        {
            FieldLocationRecord record;
            // TryGetValue leaves record at its default when the pair is absent, so a miss returns
            // that default instead of throwing.
            this.fieldRecordMap.TryGetValue( Tuple.Create< Type, string >( genericTypeInstance, locationName ), out record );
            return record;
        }

        public FieldLocationRecord AddField(
            Type genericTypeInstance,
            string locationName,
            DeclarationIdentifier declarationIdentifier,
            Type locationType,
            Type declaringType,
            ILocationBinding locationBinding )
        {
            FieldLocationRecord newRecord = new FieldLocationRecord( genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding );
            // Dictionary.Add throws ArgumentException when this type and name pair is already
            // present, so each pair can be added only once.
            this.fieldRecordMap.Add( Tuple.Create(genericTypeInstance, locationName), newRecord );

            return newRecord;
        }

        public PropertyLocationRecord GetProperty( Type genericTypeInstance, string locationName )
        {
            PropertyLocationRecord record;
            this.propertyRecordMap.TryGetValue( Tuple.Create< Type, string >( genericTypeInstance, locationName ), out record );
            return record;
        }

        public PropertyLocationRecord AddProperty(
            Type genericTypeInstance,
            string locationName,
            DeclarationIdentifier declarationIdentifier,
            Type locationType,
            Type declaringType,
            ILocationBinding locationBinding )
        {
            PropertyLocationRecord newRecord = new PropertyLocationRecord( genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding );
            // As with fields, a second add for the same pair throws rather than replacing the
            // stored record.
            this.propertyRecordMap.Add( Tuple.Create( genericTypeInstance, locationName ), newRecord );

            return newRecord;
        }
    }
}

/*
 * Describes one member location on a type instance: its name, identifier, type, declaring type and
 * binding, plus values worked out once in the constructor. LocationPath wraps the name in a
 * PropertyPath. Two flags cache whether the location type is a value type and whether the
 * declaring type is generic, so callers need not repeat those reflection checks. All properties
 * have private setters.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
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
            GenericTypeInstance = genericTypeInstance;
            LocationName = locationName;
            DeclarationIdentifier = declarationIdentifier;
            LocationPath = new PropertyPath(locationName);
            LocationType = locationType;
            DeclaringType = declaringType;
            LocationBinding = binding;
            // Reads the LocationType property, so it must come after that property is assigned
            // above.
            LocationTypeIsValueType = ReflectionApiWrapper.IsValueType(LocationType);
            DeclaringTypeIsGenericType = ReflectionApiWrapper.IsGenericType(declaringType);
        }
    }
}

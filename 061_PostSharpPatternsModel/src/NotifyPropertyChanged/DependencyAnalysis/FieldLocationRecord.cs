/*
 * A location record for a field that adds a list of dependent property names, with construction
 * passed unchanged to LocationRecord.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    internal class FieldLocationRecord : LocationRecord
    {
        /// <summary>
        /// The constructor does not set this, so it stays null until something assigns it.
        /// </summary>
        internal List<string> DependentProperties { get; set; }

        public FieldLocationRecord(Type genericTypeInstance, string locationName, DeclarationIdentifier declarationIdentifier, Type locationType, Type declaringType, ILocationBinding locationBinding) 
            : base(genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding)
        {
        }
    }
}

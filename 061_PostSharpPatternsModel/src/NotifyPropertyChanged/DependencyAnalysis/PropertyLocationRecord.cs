/*
 * Extends the base location record with a list of field bindings for a property. The constructor
 * passes all of its arguments unchanged to the base record.
 */
using PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking;
using PostSharp.Aspects;
using PostSharp.Reflection;
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    class PropertyLocationRecord : LocationRecord
    {
        /// <summary>
        /// Nothing here sets this list, so it stays null until a caller assigns it.
        /// </summary>
        internal List<PropertyFieldBinding> FieldBindings { get; set; }

        public PropertyLocationRecord( Type genericTypeInstance, string locationName, DeclarationIdentifier declarationIdentifier, Type locationType, Type declaringType, ILocationBinding locationBinding )
            : base(genericTypeInstance, locationName, declarationIdentifier, locationType, declaringType, locationBinding )
        {
        }


    }
}

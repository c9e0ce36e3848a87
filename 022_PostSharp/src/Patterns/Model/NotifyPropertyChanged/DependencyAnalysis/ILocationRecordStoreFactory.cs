using System;
using PostSharp.Aspects;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    internal interface ILocationRecordStoreFactory<T> where T : LocationRecord
    {
        /// <summary>
        /// Creates a <see cref="LocationRecordFactory{T}"/> capable of storing new record of type <see cref="LocationRecord"/>.
        /// </summary>
        /// <param name="genericTypeInstance">The type that <see cref="LocationRecord{TDeclaringType,TPropertyType}"/> must be specialized with.</param>
        /// <param name="locationName">Name of the location.</param>
        /// <param name="declarationIdentifier">Declaration key from which the delegates were obtained.</param>
        /// <param name="locationType">Type of the location.</param>
        /// <param name="declaringType">Type that declared the location.</param>
        T Create( Type genericTypeInstance, string locationName, DeclarationIdentifier declarationIdentifier, Type locationType, Type declaringType,
            ILocationBinding locationBinding );
    }
}

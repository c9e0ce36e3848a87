/*
 * Holds type signatures in a list built on NonNullableList; all constructors are internal, so only
 * code in this assembly can create one.
 */
using PostSharp.Sdk.Collections;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents a collection of type signatures.
    /// </summary>
    /// <seealso cref="ITypeSignature"/>
    public sealed class TypeSignatureCollection : NonNullableList<ITypeSignature>
    {
        /// <summary>
        /// Without an explicit capacity, the list starts with room for four items.
        /// </summary>
        internal TypeSignatureCollection() : base( 4 )
        {
        }

        internal TypeSignatureCollection( int capacity ) : base( capacity )
        {
        }

        internal TypeSignatureCollection( ICollection<ITypeSignature> items ) : base( items )
        {
        }
    }
}

/*
 * Identifies a type by an identifier string and a scope string. Identifiers compare ordinally and
 * case-sensitively, while scopes compare ignoring case. The Null instance has no identifier and is
 * never equal to any instance, itself included.
 */
using System;
using System.Globalization;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class TypeIdentifier : IEquatable<TypeIdentifier>
    {
        /// <summary>
        /// Shared instance whose Identifier and Scope are both null.
        /// </summary>
        internal static readonly TypeIdentifier Null = new TypeIdentifier();

        private TypeIdentifier()
        {
        }

        internal TypeIdentifier( string identifier, string scope )
        {
            this.Identifier = identifier;
            this.Scope = scope;
        }

        public string Identifier { get; private set; }

        public string Scope { get; private set; }

        public bool Equals(TypeIdentifier other)
        {
            if (other == null)
            {
                return false;
            }
            // Any missing identifier makes the comparison false, so Null.Equals(Null) is false.
            if (Identifier == null || other.Identifier == null)
            {
                return false;
            }
            if (!string.Equals(Identifier, other.Identifier, StringComparison.Ordinal))
            {
                return false;
            }
            // Two null scopes are equal, but a null scope and an empty scope are not.
            if (!string.Equals(Scope, other.Scope, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TypeIdentifier);
        }

        public override int GetHashCode()
        {
            // Both parts are lowercased before hashing so scopes differing only in case hash
            // alike, as Equals requires; a missing identifier hashes to 0 and a null scope hashes
            // as empty.
            if (this.Identifier == null)
                return 0;
            else
                return HashCodeHelper.CombineHashCodes(this.Identifier.ToLowerInvariant().GetHashCode(), (this.Scope ?? "").ToLowerInvariant().GetHashCode());
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            // Missing parts print as "null", e.g. "TypeIdentifier Identifier=Foo, Scope=null".
            return
                string.Format(CultureInfo.InvariantCulture, "TypeIdentifier Identifier={0}, Scope={1}", Identifier ?? "null", Scope ?? "null" );
        }
    }
}

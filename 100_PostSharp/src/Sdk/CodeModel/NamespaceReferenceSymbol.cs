/*
 * Packs a namespace and an optional alias into one string, so the pair compares and hashes as a
 * single value. Without an alias the string is "U"+ns; with one it is "A"+alias+" U"+ns. GetValue
 * reverses this. A default instance holds null, which yields null parts and hash 0.
 */
using System;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel
{
    public struct NamespaceReferenceSymbol : IEquatable<NamespaceReferenceSymbol>
    {
        private readonly string value;

        internal NamespaceReferenceSymbol( string value )
        {
            this.value = value;
        }

        public NamespaceReferenceSymbol( string ns, string alias )
        {
            if (alias != null)
            {
                this.value = "A" + alias + " U" + ns;
            }
            else
            {
                this.value = "U" + ns;
            }
        }

        public void GetValue( out string ns, out string alias )
        {
            if (this.value == null)
            {
                ns = null;
                alias = null;
            }
            else if (this.value[0] == 'U')
            {
                ns = this.value.Substring( 1 );
                alias = null;
            }
            else
            {
                // For example, "AIO USystem.IO" has its first space at index 3, so alias =
                // Substring(1, 2) = "IO" and ns = Substring(5) = "System.IO".
                int pos = this.value.IndexOf(' ');

                alias = this.value.Substring(1, pos - 1);
                ns = this.value.Substring(pos + 2);
            }
        }

        internal string GetSymbolValue()
        {
            return this.value;
        }

        public bool Equals( NamespaceReferenceSymbol other )
        {
            return FastStringComparer.Instance.Equals(this.value, other.value);
        }

        public override bool Equals( object obj )
        {
            return obj is NamespaceReferenceSymbol && Equals( (NamespaceReferenceSymbol)obj );
        }

        public override int GetHashCode()
        {
            if ( this.value == null )
                return 0;
            return this.value.GetHashCode();
        }
    }
}

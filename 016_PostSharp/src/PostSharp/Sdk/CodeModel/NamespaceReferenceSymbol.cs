/*
 * Packs a namespace reference, with an optional alias, into one string so it can be compared and
 * hashed as a single value, and unpacks it on demand. The constructor writes the encoding,
 * GetValue parses it, and equality and hashing look only at that string.
 */
using PostSharp.Sdk.Collections;
using System;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.CodeModel
{
    public struct NamespaceReferenceSymbol : System.IEquatable<NamespaceReferenceSymbol>
    {
        /// <summary>
        /// Encoded as "U" plus the namespace, or as "A" plus the alias, a space, "U" and the
        /// namespace; null in a default instance.
        /// </summary>
        private readonly string value;

        internal NamespaceReferenceSymbol(string value)
        {
            this.value = value;
        }

        public NamespaceReferenceSymbol(string ns, string alias)
        {
            if (alias != null)
            {
                this.value = "A" + alias + " U" + ns;
                return;
            }

            this.value = "U" + ns;
        }

        /// <summary>
        /// For alias "X" and namespace "Sys.IO" the value is "AX USys.IO". The first space is at
        /// index 2, so the alias is Substring(1, 1) = "X", and the namespace starts at index 4,
        /// past the space and the "U".
        /// </summary>
        public void GetValue(out string ns, out string alias)
        {
            if (this.value == null)
            {
                ns = null;
                alias = null;
                return;
            }

            if (this.value[0] == 'U')
            {
                ns = this.value.Substring(1);
                alias = null;
                return;
            }

            int separator = this.value.IndexOf(' ');
            alias = this.value.Substring(1, separator - 1);
            ns = this.value.Substring(separator + 2);
        }

        internal string GetReference()
        {
            return this.value;
        }

        public bool Equals(NamespaceReferenceSymbol other)
        {
            return FastStringComparer.Instance.Equals(this.value, other.value);
        }

        public override bool Equals(object obj)
        {
            return obj is NamespaceReferenceSymbol && this.Equals((NamespaceReferenceSymbol)obj);
        }

        public override int GetHashCode()
        {
            // A default instance hashes to 0, because its string is null.
            if (this.value == null)
            {
                return 0;
            }

            return this.value.GetHashCode();
        }

    }
}

/*
 * Wraps a string interned with String.Intern and caches its hash code, so two CommonString values
 * compare by reference instead of scanning characters. Comparison with a plain string is ordinal,
 * and a nested comparer lets the struct key dictionaries such as the ones in StringFactory.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.CodeModel
{
    public struct CommonString : IEquatable<CommonString>, IEquatable<string>
    {
        /// <summary>
        /// Shared comparer that forwards to the struct's own Equals and cached hash, for use as a
        /// dictionary comparer.
        /// </summary>
        public static readonly IEqualityComparer<CommonString> Comparer = new LocalComparer();

        private readonly string value;
        private readonly int hashCode;

        public string Value
        {
            get { return this.value; }
        }

        public CommonString(string value)
        {
            // Interning makes equal text share one instance, which Equals(CommonString) depends
            // on; String.Intern throws ArgumentNullException on null.
            this.value = String.Intern(value);
            this.hashCode = this.value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj is CommonString)
                return this.Equals((CommonString) obj);
            if (obj is string)
                return this.Equals((string) obj);
            return false;
        }

        public bool Equals(CommonString other)
        {
            // Reference comparison is enough because both values were interned in the constructor.
            return ReferenceEquals(this.Value, other.Value);
        }

        public bool Equals(string other)
        {
            return this.Value.Equals(other, StringComparison.Ordinal);
        }

        public override int GetHashCode()
        {
            return this.hashCode;
        }

        public static bool operator ==(CommonString left, CommonString right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(CommonString left, CommonString right)
        {
            return !(left == right);
        }

        private class LocalComparer : IEqualityComparer<CommonString>
        {
            public bool Equals(CommonString x, CommonString y)
            {
                return x.Equals(y);
            }

            public int GetHashCode(CommonString obj)
            {
                return obj.GetHashCode();
            }
        }
    }
}

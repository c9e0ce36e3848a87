/*
 * Base type for code declarations, identified by full name together with the full name of their
 * assembly. Equality ignores case in the full name and also compares assemblies, while the hash
 * code is cached. Lines of code avoided roll up through the Parent chain. The type also builds the
 * unique id and the XML documentation key for a declaration.
 */
using PostSharp.Patterns.Contracts;
using System;

namespace PostSharp.VisualStudio.Model.Code
{
    public abstract class DeclarationInfo : IEquatable<DeclarationInfo>, Model.Aspects.ICodeLocation
    {
        private static readonly char[] forbiddenCharsInFullName = new[] { ':', '#', '+' };
        private int hashCode;

        internal abstract AssemblyDeclarationInfo Assembly { get; }

        public abstract DeclarationInfo Parent { get; }

        protected DeclarationInfo( DeclarationKind kind, [Required] string fullName )
        {
            this.FullName = fullName;
            this.Kind = kind;
        }

        public int TotalLinesOfCodeAvoided
        {
            get;
            set;
        }

        /// <summary>
        /// Adds the value here and to every ancestor; adding 5 to a method raises the method, its
        /// type and each further parent by 5, until Parent is null.
        /// </summary>
        public virtual void IncrementTotalLinesOfCodeAvoided( int value )
        {
            this.TotalLinesOfCodeAvoided += value;
            if ( this.Parent != null )
            {
                this.Parent.IncrementTotalLinesOfCodeAvoided( value );
            }
        }

        public string FullName
        {
            get;
            private set;
        }

        internal virtual string GetUniqueId()
        {
            return BuildUniqueId( this.Assembly.FullName, this.FullName );
        }

        /// <summary>
        /// For assembly "A" and full name "N.T" this gives "[A]N.T".
        /// </summary>
        public static string BuildUniqueId( string assemblyName, string fullName )
        {
            return "[" + assemblyName + "]" + fullName;
        }

        public DeclarationKind Kind
        {
            get;
            private set;
        }

        public bool Equals( DeclarationInfo other )
        {
            if ( other == null || !string.Equals( this.FullName, other.FullName, StringComparison.OrdinalIgnoreCase ) )
            {
                return false;
            }

            // The reference check stops an assembly declaration, whose Assembly is itself, from
            // calling Equals on itself again without end.
            if ( !ReferenceEquals( this, this.Assembly ) && !this.Assembly.Equals( other.Assembly ) )
            {
                return false;
            }

            return true;
        }

        public override string ToString()
        {
            return this.FullName;
        }

        public override bool Equals( object obj )
        {
            return this.Equals( obj as DeclarationInfo );
        }

        public override int GetHashCode()
        {
            // Zero means the hash has not been computed yet, so a sum that happens to be zero is
            // stored as -1 to avoid recomputing it on every call.
            if ( this.hashCode == 0 )
            {
                this.hashCode = this.FullName.GetHashCode() + this.Assembly.FullName.GetHashCode();
                if ( this.hashCode == 0 )
                {
                    this.hashCode = -1;
                }
            }

            return this.hashCode;
        }

        /// <summary>
        /// Strips the parent name plus one separator; child "A.B.C" under parent "A.B" gives "C".
        /// Without a matching parent the full name is returned.
        /// </summary>
        public string GetRelativeName( DeclarationInfo parent )
        {
            if ( parent != null && this.FullName != parent.FullName && this.FullName.StartsWith( parent.FullName ) )
            {
                return this.FullName.Substring( parent.FullName.Length + 1 );
            }
            else
            {
                return this.FullName;
            }
        }

        protected abstract string GetXmlDocKeyPrefix();

        /// <summary>
        /// Returns null when the subclass has no prefix. With prefix "T", assembly "A" and name
        /// "N.List&lt;int&gt;", the result is "T:[A]N.List{int}".
        /// </summary>
        public virtual string GetXmlDocKey()
        {
            var prefix = this.GetXmlDocKeyPrefix();

            if (prefix == null)
                return null;

            return prefix + ":" + this.GetUniqueId().Replace(" ", "").Replace('<', '{').Replace('>','}');

        }
    }
}

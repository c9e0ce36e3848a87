/*
 * Base of the code-declaration model. Each declaration has a kind, a full name, a parent and an
 * assembly, and equality uses full name plus assembly so these objects can key dictionaries and
 * keyed collections. Subclasses supply Parent, Assembly and a documentation-key prefix, and
 * GetXmlDocKey combines that prefix with the unique id.
 */
using System;

namespace PostSharp.VisualStudio.Model.Code
{
    public abstract class DeclarationInfo : IEquatable<DeclarationInfo>
    {
        /// <summary>
        /// Cached hash code; 0 means it has not been computed yet.
        /// </summary>
        private int hashCode;


        protected DeclarationInfo(DeclarationKind kind, string fullName)
        {
            FullName = fullName;
            Kind = kind;
        }

        
        public string FullName { get; private set; }

        internal virtual string GetUniqueId()
        {
            return FullName; 
        }


        public DeclarationKind Kind { get; private set; }

        public bool Equals(DeclarationInfo other)
        {
            return other != null && FullName == other.FullName && Assembly == other.Assembly;
        }

        public override string ToString()
        {
            return FullName;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as DeclarationInfo);
        }

        public override int GetHashCode()
        {
            // Computed once and cached. A real sum of zero is stored as -1 so it is not recomputed
            // on every call. Assembly must be non-null here.
            if (hashCode == 0)
            {
                hashCode = this.FullName.GetHashCode() + this.Assembly.FullName.GetHashCode();
                if (hashCode == 0)
                {
                    hashCode = -1;
                }
            }
            return hashCode;

        }

        internal abstract AssemblyDeclarationInfo Assembly { get; }

        public abstract DeclarationInfo Parent { get; }

        /// <summary>
        /// Example: parent "N.C" and this "N.C.M" give "M"; a null parent, an equal name or a
        /// non-prefix name returns the full name unchanged.
        /// </summary>
        public string GetRelativeName(DeclarationInfo parent)
        {
            if ( parent != null && parent.FullName != FullName && FullName.StartsWith( parent.FullName ) )
            {
                return FullName.Substring( parent.FullName.Length + 1);
            }
            else
            {
                return FullName;
            }
        }


        /// <summary>
        /// Example: prefix "M" and unique id "N.C.Add(List&lt;int&gt;, int)" give
        /// "M:N.C.Add(List{int},int)", because spaces are removed and angle brackets become braces.
        /// </summary>
        public virtual string GetXmlDocKey()
        {
            string prefix = GetXmlDocKeyPrefix();
            if ( prefix == null )
            {
                return null;
            }
            return prefix + ":" + GetUniqueId().Replace(" ", "").Replace('<', '{').Replace('>', '}');
        }

        private static readonly Char[] forbiddenCharsInFullName = new [] {':', '#', '+'};

        protected abstract string GetXmlDocKeyPrefix();

    }

    
}

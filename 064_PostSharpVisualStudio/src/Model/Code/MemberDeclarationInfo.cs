/*
 * Base classes for type members. A member takes its assembly and parent from its declaring type,
 * and keeps its short name and an interface name. ParametrizedMemberDeclaration adds a list of
 * parameter strings for members that take parameters.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    abstract class MemberDeclarationInfo : DeclarationInfo
    {
        /// <summary>
        /// Must be non-null, because Assembly, and through it Equals and GetHashCode, read it.
        /// </summary>
        private readonly TypeDeclarationInfo declaringType;

        protected MemberDeclarationInfo(DeclarationKind kind, string fullName, string memberName,  string interfaceName, TypeDeclarationInfo declaringType)
            : base(kind, fullName)
        {
            this.declaringType = declaringType;
            this.MemberName = memberName;
            this.InterfaceName = interfaceName;
        }

        public string MemberName { get; private set; }

        public string InterfaceName { get; private set; }

        internal override AssemblyDeclarationInfo Assembly
        {
            get { return declaringType.Assembly; }
        }

        public override DeclarationInfo Parent
        {
            get { return declaringType; }
        }

        public TypeDeclarationInfo DeclaringType
        {
            get { return this.declaringType; }
        }
    }

    abstract class ParametrizedMemberDeclaration : MemberDeclarationInfo
    {
        private static readonly string[] emptyParameterArray = new string[0];
        private readonly string[] parameters;

        protected ParametrizedMemberDeclaration(DeclarationKind kind, string fullName, string memberName, string interfaceName, string[] parameters, TypeDeclarationInfo declaringType)
            : base(kind, fullName, memberName, interfaceName, declaringType)
        {
            this.parameters = parameters;
        }

        /// <summary>
        /// Reads the stored array directly, so it needs a non-null parameters argument.
        /// </summary>
        public int ParameterCount
        {
            get { return parameters.Length; }
        }

        /// <summary>
        /// Returns a copy so callers cannot change the stored list; a null list yields one shared
        /// empty array.
        /// </summary>
        public string[] GetParameters()
        {
            if (parameters != null)
                return (string[]) parameters.Clone();
            else
                return emptyParameterArray;
        }
    }
}

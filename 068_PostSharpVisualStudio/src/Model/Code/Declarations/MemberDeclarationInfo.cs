/*
 * Base for members nested in a type: it stores the declaring type, member name and interface name,
 * and takes both its Parent and its Assembly from that declaring type.
 */
namespace PostSharp.VisualStudio.Model.Code.Declarations
{
    internal abstract class MemberDeclarationInfo : DeclarationInfo
    {
        private readonly TypeDeclarationInfo declaringType;

        protected MemberDeclarationInfo(DeclarationKind kind, string fullName, string memberName, string interfaceName, TypeDeclarationInfo declaringType )
            : base(kind, fullName)
        {
            this.declaringType = declaringType;
            this.MemberName = memberName;
            this.InterfaceName = interfaceName;
        }

        public string MemberName { get; private set; }
        public string InterfaceName { get; private set; }
        /// <summary>
        /// Resolves by asking the declaring type, so a member built with a null declaring type
        /// throws when Assembly is read.
        /// </summary>
        internal override AssemblyDeclarationInfo Assembly => this.declaringType.Assembly;
        public override DeclarationInfo Parent => this.declaringType;

        public TypeDeclarationInfo DeclaringType => this.declaringType;
    }
}

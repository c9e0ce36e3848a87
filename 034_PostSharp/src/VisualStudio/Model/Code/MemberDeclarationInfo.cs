/*
 * Common base for type members: stores the member and interface names, makes the declaring type
 * both Parent and DeclaringType, and reads the assembly through that type.
 */
namespace PostSharp.VisualStudio.Model.Code
{
    internal abstract class MemberDeclarationInfo : DeclarationInfo
    {
        private readonly TypeDeclarationInfo declaringType;

        public string MemberName { get; private set; }

        public string InterfaceName { get; private set; }

        protected MemberDeclarationInfo( DeclarationKind kind, string fullName, string memberName, string interfaceName, TypeDeclarationInfo declaringType )
            : base( kind, fullName )
        {
            this.declaringType = declaringType;
            this.MemberName = memberName;
            this.InterfaceName = interfaceName;
        }

        /// <summary>
        /// Requires a non-null declaring type; the assembly returned is the one that type reports.
        /// </summary>
        internal override AssemblyDeclarationInfo Assembly => this.declaringType.Assembly;

        public override DeclarationInfo Parent => this.declaringType;

        internal override TypeDeclarationInfo DeclaringType => this.declaringType;

        internal override MemberDeclarationInfo DeclaringMember => null;
    }
}

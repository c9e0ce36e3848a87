using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Information about a member of a type.
    /// </summary>
    public sealed class MemberTypeInfo
    {
        internal MemberTypeInfo( MetadataDeclaration member, ITypeSignature memberType )
        {
            this.Member = member;
            this.MemberType = memberType;
        }


        /// <summary>
        /// Gets a declaration of the member (field, property, event, method, or parameter).
        /// </summary>
        public MetadataDeclaration Member { get; private set; }

        /// <summary>
        /// Gets the type of the field, parameter, or property, or the signature of the method.
        /// </summary>
        public ITypeSignature MemberType { get; private set; }
    }
}

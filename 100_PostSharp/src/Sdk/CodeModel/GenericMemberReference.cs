/*
 * Abstract base that pairs a member of a generic type with a GenericMap. Subclasses supply the
 * member, its type and its declaring type, and GetMemberType translates that type into a target
 * module before substituting generic arguments.
 */
namespace PostSharp.Sdk.CodeModel
{
    public abstract class GenericMemberReference
    {
        internal GenericMemberReference(GenericMap genericMap)
        {
            this.GenericMap = genericMap;
        }

        public GenericMap GenericMap { get; private set; }

        public abstract IMember Member { get; }

        public abstract ITypeSignature MemberType { get; }

        public abstract TypeDefDeclaration DeclaringType { get; }

        public ITypeSignature GetMemberType( ITypeSignature type )
        {
            return this.GetMemberType( type.Module, type.GetGenericContext( GenericContextOptions.None ) );
        }

        public ITypeSignature GetMemberType( ModuleDeclaration module, GenericMap genericMap )
        {
            // This reference's own map is applied to the caller's map before the arguments are
            // substituted.
            return this.MemberType.TranslateType(module).MapGenericArguments(this.GenericMap.Apply(genericMap));
        }
    }
}

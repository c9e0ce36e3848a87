/*
 * Pairs a property with a generic map and exposes the property's type and accessor methods in
 * terms of that map. GetPropertyType translates the property type into a module and substitutes
 * the combined generic arguments. GetSemantic wraps the accessor matching a semantic in a
 * GenericMethodReference that uses the same map.
 */
using PostSharp.Sdk.CodeModel.TypeSignatures;

namespace PostSharp.Sdk.CodeModel
{
    public sealed class GenericPropertyReference : GenericMemberReference
    {
        public GenericPropertyReference( PropertyDeclaration property, GenericMap genericMap )
            : base( genericMap )
        {
            this.Property = property;

        }

        public new GenericMap GenericMap
        {
            get { return base.GenericMap; }
        }

        public PropertyDeclaration Property { get; private set; }

        public override IMember Member
        {
            get { return this.Property; }
        }

        public override ITypeSignature MemberType
        {
            get { return this.Property.PropertyType; }
        }

        public override TypeDefDeclaration DeclaringType
        {
            get { return this.Property.DeclaringType; }
        }

        public ITypeSignature GetPropertyType( ITypeSignature type )
        {
            return this.GetPropertyType( type.Module, type.GetGenericContext( GenericContextOptions.None ) );
        }

        public ITypeSignature GetPropertyType( ModuleDeclaration module, GenericMap genericMap )
        {
            // These are the same steps as the base GetMemberType: translate first, then map with
            // this map applied over the caller's.
            return this.Property.PropertyType.TranslateType(module).MapGenericArguments(this.GenericMap.Apply(genericMap));
        }

        public GenericMethodReference GetSemantic( MethodSemantics semantic )
        {
            MethodSemanticDeclaration methodSemantic = this.Property.Members.GetBySemantic( semantic );
            // A property without the requested accessor yields null instead of throwing.
            if ( methodSemantic == null )
                return null;
            else
                return new GenericMethodReference( methodSemantic.Method, this.GenericMap );
        }
    }
}

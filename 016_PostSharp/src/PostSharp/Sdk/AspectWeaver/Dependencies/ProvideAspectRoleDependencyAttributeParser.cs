/*
 * Parses ProvideAspectRoleAttribute annotations into ProvideAspectRoleDependency objects by
 * implementing the parser interface directly. The annotation form builds the runtime attribute,
 * produces the dependency from its Role and wraps it with the attribute's Target and TargetType.
 */
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.AspectInfrastructure.Dependencies;

namespace PostSharp.Sdk.AspectWeaver.Dependencies
{
    internal sealed class ProvideAspectRoleDependencyAttributeParser : IAspectDependencyAttributeParser
    {
        #region IAspectDependencyAttributeParser Members

        public AspectDependencyAttributeInfo Parse(IAnnotationValue attribute, ModuleDeclaration module)
        {
            ProvideAspectRoleAttribute customAttributeInfo = CustomAttributeHelper.ConstructRuntimeObject<ProvideAspectRoleAttribute>( attribute );
            // TargetType is read as an ITypeSignature from the annotation's named arguments, not
            // from the constructed runtime object.
            return new AspectDependencyAttributeInfo( this.Parse( customAttributeInfo, module ), customAttributeInfo.Target,
                                                           attribute.NamedArguments.GetValue<ITypeSignature>("TargetType"));
            
        }

        public AspectDependency Parse(AspectDependencyAttribute attribute, ModuleDeclaration module)
        {
            // The cast requires a ProvideAspectRoleAttribute; any other attribute type throws
            // InvalidCastException.
            return new ProvideAspectRoleDependency(((ProvideAspectRoleAttribute)attribute).Role);
        }

        #endregion

    }
}

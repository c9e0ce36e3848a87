/*
 * Reads a ProvideAspectRoleAttribute annotation and returns dependency info stating the role that
 * the annotated aspect provides. It also carries the attribute's Target and its named TargetType
 * argument.
 */
using PostSharp.Sdk.AspectInfrastructure.Dependencies;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.User.Metrics;

sealed class ProvideAspectRoleParser : IAspectDependencyAttributeParser
{
    public AspectDependencyAttributeInfo Parse(IAnnotationValue annotationValue, ModuleDeclaration module)
    {
        // The annotation is turned into a runtime attribute instance first, so that its Role and
        // Target properties can be read.
        PostSharp.Aspects.Dependencies.ProvideAspectRoleAttribute instance =
            CustomAttributeHelper.ConstructRuntimeObject<PostSharp.Aspects.Dependencies.ProvideAspectRoleAttribute>(annotationValue);

        return new AspectDependencyAttributeInfo(
            this.Parse(instance, module),
            instance.Target,
            annotationValue.NamedArguments.GetValue<ITypeSignature>("TargetType"));
    }


   
    public AspectDependency Parse(PostSharp.Aspects.Dependencies.AspectDependencyAttribute attributeInstance, ModuleDeclaration module)
    {
        // Marks the feature as used; adding it again leaves the set unchanged.
        UsedFeatures.Set.AddIfAbsent("ProvideAspectRoleDependency");

        return new ProvideAspectRoleDependency(((PostSharp.Aspects.Dependencies.ProvideAspectRoleAttribute) attributeInstance).Role);
    }
}

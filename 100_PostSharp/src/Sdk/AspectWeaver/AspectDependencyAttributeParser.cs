/*
 * Base for parsers that turn an aspect dependency custom attribute into an AspectDependency
 * together with the place it applies. Parse(IAnnotationValue, ModuleDeclaration) builds the
 * runtime attribute object of the type GetAttributeType reports. The overload that takes that
 * object then combines the object's action, position and warning flag with the condition the
 * subclass derives in ParseCondition.
 */
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AspectDependencyAttributeParser : IAspectDependencyAttributeParser
    {
        public abstract System.Type GetAttributeType();

        protected abstract AspectDependencyCondition ParseCondition(AspectDependencyAttribute attribute,
                                                                    ModuleDeclaration module);

        public virtual AspectDependencyAttributeInfo Parse(IAnnotationValue attribute,
                                                           ModuleDeclaration module)
        {
            AspectDependencyAttribute dependencyAttribute =
                (AspectDependencyAttribute)CustomAttributeHelper.ConstructRuntimeObject(attribute, this.GetAttributeType(), SerializedValueBindingOptions.None);

            // Target comes from the constructed attribute object. TargetType is read from the
            // "TargetType" named argument of the raw annotation, as a type signature.
            return new AspectDependencyAttributeInfo(
                this.Parse(dependencyAttribute, module),
                dependencyAttribute.Target,
                attribute.NamedArguments.GetValue<ITypeSignature>( "TargetType" ));
        }

        public AspectDependency Parse(AspectDependencyAttribute attribute, ModuleDeclaration module)
        {
            AspectDependencyCondition condition = this.ParseCondition(attribute, module);
            return new AspectDependency(attribute.Action, attribute.Position, condition, attribute.IsWarning);
        }
    }

    /// <summary>
    /// Result of parsing: the dependency, its target, and the target type signature taken from the
    /// annotation.
    /// </summary>
    public sealed class AspectDependencyAttributeInfo
    {
        internal AspectDependencyAttributeInfo( AspectDependency aspectDependency, AspectDependencyTarget target, ITypeSignature targetType )
        {
            this.AspectDependency = aspectDependency;
            this.Target = target;
            this.TargetType = targetType;
        }

        public AspectDependency AspectDependency { get; private set; }

        public AspectDependencyTarget Target { get; private set; }
        
        public ITypeSignature TargetType { get; private set; }
    }
}

using System;
using PostSharp.Aspects.Dependencies;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;
using AspectDependencyAction = PostSharp.Aspects.Dependencies.AspectDependencyAction;
using AspectDependencyPosition = PostSharp.Aspects.Dependencies.AspectDependencyPosition;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Standard implementation of <see cref="IAspectDependencyAttributeParser"/> for built-in dependency condition types.
    /// </summary>
    public abstract class AspectDependencyAttributeParser : IAspectDependencyAttributeParser
    {
        /// <summary>
        /// Gets the type of the attribute to be parsed by the current object.
        /// </summary>
        /// <returns>A <see cref="T:System.Type" />.</returns>
        public abstract Type GetAttributeType();

        /// <summary>
        /// When overriden in a derived class, parses the condition part of the attribute.
        /// </summary>
        /// <param name="attribute">An instance of the attribute obtained from <see cref="GetAttributeType"/>.</param>
        /// <param name="module">Module.</param>
        /// <returns>An <see cref="AspectDependencyCondition"/>.</returns>
        protected abstract AspectDependencyCondition ParseCondition( PostSharp.Aspects.Dependencies.AspectDependencyAttribute attribute, ModuleDeclaration module );

        /// <summary>
        /// Parses an attribute and return an <see cref="AspectDependencyAttributeInfo" />.
        /// </summary>
        /// <param name="attribute">A custom attribute that represents the
        /// <see cref="PostSharp.Aspects.Dependencies.AspectDependencyAttribute" /> to parse.</param>
        /// <param name="module">Module.</param>
        /// <returns>An <see cref="AspectDependencyAttributeInfo" />.</returns>
        public virtual AspectDependencyAttributeInfo Parse( IAnnotationValue attribute, ModuleDeclaration module )
        {
            // The annotation is built into a real attribute object so its properties can be read.
            // The cast throws if GetAttributeType returns a type that is not an
            // AspectDependencyAttribute.
            PostSharp.Aspects.Dependencies.AspectDependencyAttribute aspectDependencyAttribute = (PostSharp.Aspects.Dependencies.AspectDependencyAttribute)
                CustomAttributeHelper.ConstructRuntimeObject( attribute, this.GetAttributeType(), SerializedValueBindingOptions.None );

            // Target is read from the built object, but TargetType is read from the raw named
            // arguments as an ITypeSignature.
            return new AspectDependencyAttributeInfo(
                Parse( aspectDependencyAttribute, module ),
                aspectDependencyAttribute.Target,
                attribute.NamedArguments.GetValue<ITypeSignature>( "TargetType" ) );
        }

        /// <summary>
        /// Parses a <see cref="AspectDependencyAttribute" />
        /// and return an <see cref="AspectDependency" />.
        /// </summary>
        /// <param name="attribute">The <see cref="AspectDependencyAttribute" /> to parse.</param>
        /// <param name="module">Module.</param>
        /// <returns>An <see cref="AspectDependency" />.</returns>
        public AspectDependency Parse( PostSharp.Aspects.Dependencies.AspectDependencyAttribute attribute, ModuleDeclaration module )
        {
            // Only the condition is left to the derived class. Action, position and the warning
            // flag are copied straight from the attribute.
            AspectDependencyCondition condition = ParseCondition( attribute, module );
            return new AspectDependency( attribute.Action, attribute.Position, condition, attribute.IsWarning );
        }
    }
}

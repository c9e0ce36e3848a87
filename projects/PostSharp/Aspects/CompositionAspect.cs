using System;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Configuration;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect that makes its target class implement the interfaces given by <see cref="GetPublicInterfaces"/>: each
    /// call to them goes to the implementation object that <see cref="CreateImplementationObject"/> returns.
    /// </summary>
    [Serializable]
    [AspectConfigurationAttributeType( typeof(CompositionAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Class, AllowExternalAssemblies = false )]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class, AllowMultiple = true )]
    public abstract class CompositionAspect : TypeLevelAspect, ICompositionAspect
    {
        /// <summary>
        /// Gets or sets what to do when the target class already implements an interface that the aspect introduces.
        /// </summary>
        public InterfaceOverrideAction OverrideAction { get; set; }

        /// <summary>
        /// Gets or sets what to do when a base class of the target implements an interface that the aspect introduces.
        /// </summary>
        public InterfaceOverrideAction AncestorOverrideAction { get; set; }

        /// <summary>
        /// Gets or sets whether the implementation object is left out of the serialization of the target.
        /// </summary>
        public bool NonSerializedImplementation { get; set; }

        /// <summary>
        /// Creates the object that implements the introduced interfaces for the instance given in
        /// <paramref name="args"/> (at run time).
        /// </summary>
        public abstract object CreateImplementationObject( AdviceArgs args );

        /// <summary>
        /// Gets the interfaces that the aspect introduces into <paramref name="targetType"/> (at build time).
        /// </summary>
        protected abstract Type[] GetPublicInterfaces( Type targetType );

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new CompositionAspectConfiguration();
        }

        protected override void SetAspectConfiguration( AspectConfiguration aspectConfiguration, object targetElement )
        {
            base.SetAspectConfiguration( aspectConfiguration, targetElement );

            CompositionAspectConfiguration configuration = (CompositionAspectConfiguration) aspectConfiguration;
            configuration.OverrideAction = this.OverrideAction;
            configuration.AncestorOverrideAction = this.AncestorOverrideAction;
            configuration.NonSerializedImplementation = this.NonSerializedImplementation;

            Type[] interfaces = this.GetPublicInterfaces( (Type) targetElement );
            if ( interfaces != null )
                configuration.PublicInterfaces = Array.ConvertAll( interfaces, TypeIdentity.FromType );
        }
    }
}

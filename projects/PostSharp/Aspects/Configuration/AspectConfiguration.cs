using System;

namespace PostSharp.Aspects.Configuration
{
    /// <summary>
    /// The build-time configuration of an aspect, given by <see cref="IAspectBuildSemantics.GetAspectConfiguration"/>
    /// or by an <see cref="AspectConfigurationAttribute"/> on the aspect class.
    /// </summary>
    [Serializable]
    public class AspectConfiguration
    {
        public int? AspectPriority { get; set; }

        /// <summary>
        /// Gets or sets the type (derived from <c>AspectSerializer</c>) that serializes the aspect into the assembly,
        /// or <c>null</c> for the default.
        /// </summary>
        public Type SerializerType { get; set; }
    }

    /// <summary>
    /// Custom attribute on an aspect class that gives its <see cref="AspectConfiguration"/> declaratively.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public class AspectConfigurationAttribute : Attribute
    {
        public int AspectPriority { get; set; }

        public Type SerializerType { get; set; }
    }

    /// <summary>
    /// Says, on an aspect base class, which <see cref="AspectConfigurationAttribute"/> type configures it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = false, Inherited = true )]
    public sealed class AspectConfigurationAttributeTypeAttribute : Attribute
    {
        public AspectConfigurationAttributeTypeAttribute( Type attributeType )
        {
            this.AttributeType = attributeType;
        }

        public Type AttributeType { get; }
    }
}

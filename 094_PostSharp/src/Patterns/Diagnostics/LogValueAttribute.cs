using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;
using System;
using System.Reflection;

#pragma warning disable 1591

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Custom attribute that, when applied on a field or property, indicates that all getters and setters of that field or
    /// property must be logged.
    /// </summary>
    /// <remarks>
    /// This attribute has an effect only if it is applied on a field or property. If this attribute is applied to a class
    /// or an assembly, it is applied to all its fields and properties.
    /// </remarks>
    [MulticastAttributeUsage(MulticastTargets.Field | MulticastTargets.Property, TargetMemberAttributes = MulticastAttributes.NonAbstract | MulticastAttributes.UserGenerated, AllowMultiple = false)]
    [AttributeUsage(
        AttributeTargets.Assembly
        | AttributeTargets.Module
        | AttributeTargets.Class
        | AttributeTargets.Struct
        | AttributeTargets.Property
        | AttributeTargets.Field,
        AllowMultiple = true,
        Inherited = false)]
    [Metric("UsedFeatures", "Patterns.Diagnostics.Logging")]
    [ProvideAspectRole(StandardRoles.Tracing)]
    public class LogValueAttribute : LocationLevelAspect, ILogValueAspect
    {
        /// <summary>
        /// Initializes a new <see cref="LogValueAttribute"/> using the default logging profile.
        /// </summary>
        public LogValueAttribute() : base()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="LogValueAttribute"/> using a logging profile.
        /// </summary>
        /// <param name="profileName">The name of the logging profile.</param>
        public LogValueAttribute(string profileName) : base()
        {
            this.ProfileName = profileName;
        }

        /// <summary>
        /// Gets or sets the name of the logging profile.
        /// </summary>
        public string? ProfileName { get; set; }

    }
}

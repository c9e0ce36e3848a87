using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Collections;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Reflection;
using PostSharp.Aspects.Configuration;


namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Marks a property or field for logging.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly |
        AttributeTargets.Module |
        AttributeTargets.Class |
        AttributeTargets.Struct |
        AttributeTargets.Property |
        AttributeTargets.Field, AllowMultiple = true, Inherited = false)]
    [MulticastAttributeUsage(MulticastTargets.Field | MulticastTargets.Property,
       TargetMemberAttributes = MulticastAttributes.NonAbstract | MulticastAttributes.UserGenerated,
       AllowMultiple = false)]
    [ProvideAspectRole(StandardRoles.Tracing)]
    [Metric("UsedFeatures", "Patterns.Diagnostics.Logging")]
    public class LogValueAttribute : LocationLevelAspect, ILogValueAspect
    {
        /// <summary>
        /// Name of the logging profile, taken from the <see cref="LoggingServices"/> class.
        /// </summary>
        public string ProfileName { get; set; }

        /// <summary>
        /// Initializes a new <see cref="LogValueAttribute"/>.
        /// </summary>
        public LogValueAttribute()
        {

        }

        /// <summary>
        /// Initializes a new <see cref="LogValueAttribute"/>.
        /// </summary>
        /// <param name="profileName">Name of the logging profile, taken from the <see cref="LoggingServices"/> class.</param>
        public LogValueAttribute(string profileName)
        {
            this.ProfileName = profileName;
        }
    }

    /// <summary>
    /// Indicates that the targeted method parameter or return value should not be logged by LogAttribute or similar aspects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class NotLoggedAttribute : Attribute
    {
        /// <summary>
        /// Initializes a new <see cref="NotLoggedAttribute"/>.
        /// </summary>
        public NotLoggedAttribute()
        {
        }
    }
}

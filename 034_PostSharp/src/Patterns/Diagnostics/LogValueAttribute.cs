using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Aspect that, when applied on a field or property, indicates that the value of this field or property
    /// must be logged when the holder is logged.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = false )]
    [MulticastAttributeUsage( MulticastTargets.Field | MulticastTargets.Property, TargetMemberAttributes = MulticastAttributes.NonAbstract | MulticastAttributes.UserGenerated, AllowMultiple = false )]
    [ProvideAspectRole( StandardRoles.Tracing)]
    [Metric( "UsedFeatures", "Patterns.Diagnostics.Logging" )]
    public class LogValueAttribute : LocationLevelAspect, ILogValueAspect
    {
        /// <summary>
        /// Initializes a new <see cref="LogValueAttribute"/>.
        /// </summary>
        public LogValueAttribute()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="LogValueAttribute"/>.
        /// </summary>
        /// <param name="profileName">A profile name (see <see cref="LogAttributeBase.ProfileName"/>) giving default values
        /// of properties of this attribute.</param>
        public LogValueAttribute(string profileName)
        {
            this.ProfileName = profileName;
        }

        /// <summary>
        /// Gets or sets a profile name giving default property values.
        /// </summary>
        public string ProfileName { get; set; }

    }
}

using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Extensibility;

namespace PostSharp.Patterns.Diagnostics {
    /// <summary>
    /// Custom attribute that can be applied to fields and properties and logs their value.
    /// </summary>
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true,
        Inherited = false )]
    [ProvideAspectRole( StandardRoles.Tracing )]
    [MulticastAttributeUsage( MulticastTargets.Field | MulticastTargets.Property, TargetMemberAttributes = MulticastAttributes.NonAbstract |
                                                                                                           MulticastAttributes.UserGenerated,
        AllowMultiple = false )]
    [Metric( "UsedFeatures", "Patterns.Diagnostics.Logging" )]
    public class LogValueAttribute : LocationLevelAspect, ILogValueAspect {
        /// <summary>
        /// Gets or sets a profile name (group of settings defined by the current <see cref="LoggingBackend"/>.
        /// </summary>
        public string ProfileName { get; set; }

        /// <summary>
        /// Initializes a new <see cref="LogValueAttribute"/>.
        /// </summary>
        public LogValueAttribute() {
        }

        /// <summary>
        ///  Initializes a new <see cref="LogValueAttribute"/>.
        /// </summary>
        /// <param name="profileName">Logging profile name.</param>
        public LogValueAttribute( string profileName ) {
            this.ProfileName = profileName;
        }
    }
}

/*
 * Declares the abstract base of the logging aspect, a method-level aspect whose only setting is an
 * optional profile name, where null selects the default profile. Its attributes decide where it
 * may be placed and how it spreads to members.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.AspectWeaver;
using PostSharp.Patterns.Diagnostics.Configuration;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.Recording;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Weaver;
using LevelPair = System.Tuple<PostSharp.Patterns.Diagnostics.LogLevel, PostSharp.Patterns.Diagnostics.LogLevel?>;

namespace PostSharp.Patterns.Diagnostics
{
  /// <summary>
  /// It may be placed on assemblies, types, properties and events, but multicasting applies it only
  /// to non-abstract methods and constructors, one instance per member. It runs after validation
  /// aspects and itself provides the tracing role.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module
                  | AttributeTargets.Class | AttributeTargets.Struct
                  | AttributeTargets.Constructor | AttributeTargets.Method
                  | AttributeTargets.Property | AttributeTargets.Event,
  AllowMultiple = true, Inherited = false)]
  [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, StandardRoles.Validation)]
  [MulticastAttributeUsage(
    MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor,
    TargetMemberAttributes = MulticastAttributes.NonAbstract,
    AllowMultiple = false)]
  [Metric("UsedFeatures", "Patterns.Diagnostics.Logging")]
  [ProvideAspectRole(StandardRoles.Tracing)]
  public abstract class LogAttributeBase : MethodLevelAspect, ILogAspect
  {
    /// <summary>
    /// Gets the name of the profile to use (<c>null</c> means the default profile).
    /// </summary>
    public string? ProfileName { get; set; }

    /// <summary>
    /// Protected, so only derived attributes such as LogAttribute are created.
    /// </summary>
    protected LogAttributeBase()
    {
    }
  }
}

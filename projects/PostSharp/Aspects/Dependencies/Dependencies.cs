using System;

namespace PostSharp.Aspects.Dependencies
{
    // Dependencies between aspects, declared on aspect classes and read by the weaver to order the aspects applied
    // to one element, or to reject combinations that conflict.

    /// <summary>
    /// What a dependency requires of the aspects it names.
    /// </summary>
    public enum AspectDependencyAction
    {
        None,
        Order,
        Require,
        Conflict,
        Commute
    }

    /// <summary>
    /// Position of the aspect bearing a dependency relative to the aspects it names.
    /// </summary>
    public enum AspectDependencyPosition
    {
        Any,
        Before,
        After,
        Same,
        Undefined = Any
    }

    /// <summary>
    /// Base class of the custom attributes that declare dependencies of an aspect class.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Assembly, AllowMultiple = true, Inherited = true )]
    public abstract class AspectDependencyAttribute : Attribute
    {
        protected AspectDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position )
        {
            this.Action = action;
            this.Position = position;
        }

        public AspectDependencyAction Action { get; private set; }

        public AspectDependencyPosition Position { get; private set; }

        /// <summary>
        /// Gets or sets the type of the aspects to which this dependency applies (on assembly-level declarations).
        /// </summary>
        public Type Target { get; set; }
    }

    /// <summary>
    /// Dependency on the aspects of a given type.
    /// </summary>
    public sealed class AspectTypeDependencyAttribute : AspectDependencyAttribute
    {
        public AspectTypeDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position, Type aspectType )
            : base( action, position )
        {
            this.AspectType = aspectType;
        }

        public AspectTypeDependencyAttribute( AspectDependencyAction action, Type aspectType )
            : this( action, AspectDependencyPosition.Any, aspectType )
        {
        }

        public Type AspectType { get; private set; }
    }

    /// <summary>
    /// Dependency on the aspects that provide a role (see <see cref="ProvideAspectRoleAttribute"/>).
    /// </summary>
    public sealed class AspectRoleDependencyAttribute : AspectDependencyAttribute
    {
        public AspectRoleDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position, string role )
            : base( action, position )
        {
            this.Role = role;
        }

        public AspectRoleDependencyAttribute( AspectDependencyAction action, string role )
            : this( action, AspectDependencyPosition.Any, role )
        {
        }

        public string Role { get; private set; }
    }

    /// <summary>
    /// Dependency on the aspects that have an effect (see <see cref="StandardEffects"/>).
    /// </summary>
    public sealed class AspectEffectDependencyAttribute : AspectDependencyAttribute
    {
        public AspectEffectDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position, string effect )
            : base( action, position )
        {
            this.Effect = effect;
        }

        public string Effect { get; private set; }
    }

    /// <summary>
    /// Dependency of an advice on another advice of the same aspect.
    /// </summary>
    public sealed class AdviceDependencyAttribute : AspectDependencyAttribute
    {
        public AdviceDependencyAttribute( AspectDependencyAction action, string adviceName )
            : base( action, AspectDependencyPosition.Any )
        {
            this.AdviceName = adviceName;
        }

        public string AdviceName { get; private set; }
    }

    /// <summary>
    /// Declares that an aspect class provides a role, on which other aspects can depend.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = true, Inherited = true )]
    public sealed class ProvideAspectRoleAttribute : Attribute
    {
        public ProvideAspectRoleAttribute( string role )
        {
            this.Role = role;
        }

        public string Role { get; private set; }
    }

    /// <summary>
    /// Declares that an aspect class does not have an effect that aspects of its kind have by default.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true, Inherited = true )]
    public sealed class WaiveAspectEffectAttribute : Attribute
    {
        public WaiveAspectEffectAttribute( params string[] effects )
        {
            this.Effects = effects;
        }

        public string[] Effects { get; private set; }
    }

    /// <summary>
    /// Names of the roles that aspects commonly provide.
    /// </summary>
    public static class StandardRoles
    {
        public const string Validation = "Validation";
        public const string Tracing = "Tracing";
        public const string Threading = "Threading";
        public const string DataBinding = "DataBinding";
        public const string ExceptionHandling = "ExceptionHandling";
    }

    /// <summary>
    /// Names of the effects that advices have, on which dependencies can be declared.
    /// </summary>
    public static class StandardEffects
    {
        public static string GetMemberIntroductionEffect( string memberName )
        {
            return "IntroduceMember:" + memberName;
        }

        public static string GetMemberImportEffect( string memberName )
        {
            return "ImportMember:" + memberName;
        }

        public static string GetInterfaceIntroductionEffect( string interfaceTypeName )
        {
            return "IntroduceInterface:" + interfaceTypeName;
        }
    }
}

using System;

namespace PostSharp.Aspects.Dependencies
{
    /// <summary>
    /// What a dependency between aspects asks for.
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
    /// Where the other aspect stands relatively to the aspect declaring the dependency. <see cref="Before"/> and
    /// <see cref="After"/> are opposite numbers: the weaver's dependency resolver turns one into the other by negation.
    /// </summary>
    public enum AspectDependencyPosition
    {
        Any = 0,
        Before = -1,
        After = 1,
        Same = 2,
        Undefined = Any
    }

    /// <summary>
    /// On which elements the other aspect of a dependency is looked for.
    /// </summary>
    public enum AspectDependencyTarget
    {
        Default,
        Type,
        DeclaringType = Type
    }

    /// <summary>
    /// Base class of the custom attributes, on aspect classes, that declare a dependency on other aspects.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Assembly, AllowMultiple = true, Inherited = true )]
    public abstract class AspectDependencyAttribute : Attribute
    {
        protected AspectDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position )
        {
            this.Action = action;
            this.Position = position;
        }

        protected AspectDependencyAttribute( AspectDependencyAction action )
            : this( action, AspectDependencyPosition.Any )
        {
        }

        public AspectDependencyAction Action { get; }

        public AspectDependencyPosition Position { get; }

        public AspectDependencyTarget Target { get; set; }

        /// <summary>
        /// Gets or sets the type that the other aspect must target, or <c>null</c>.
        /// </summary>
        public Type TargetType { get; set; }

        /// <summary>
        /// Gets or sets whether breaking the dependency is a warning rather than an error.
        /// </summary>
        public bool IsWarning { get; set; }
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
            : base( action )
        {
            this.AspectType = aspectType;
        }

        public Type AspectType { get; }
    }

    /// <summary>
    /// Dependency on the aspects that play a given role (see <see cref="ProvideAspectRoleAttribute"/>).
    /// </summary>
    public sealed class AspectRoleDependencyAttribute : AspectDependencyAttribute
    {
        public AspectRoleDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position, string role )
            : base( action, position )
        {
            this.Role = role;
        }

        public AspectRoleDependencyAttribute( AspectDependencyAction action, string role )
            : base( action )
        {
            this.Role = role;
        }

        public string Role { get; }
    }

    /// <summary>
    /// Dependency on the aspects that have a given effect (see <see cref="StandardEffects"/>).
    /// </summary>
    public sealed class AspectEffectDependencyAttribute : AspectDependencyAttribute
    {
        public AspectEffectDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position, string effect )
            : base( action, position )
        {
            this.Effect = effect;
        }

        public string Effect { get; }
    }

    /// <summary>
    /// Dependency, put on an advice method, on another advice of the same aspect.
    /// </summary>
    public sealed class AdviceDependencyAttribute : AspectDependencyAttribute
    {
        public AdviceDependencyAttribute( AspectDependencyAction action, string adviceMethod )
            : base( action )
        {
            this.AdviceMethodName = adviceMethod;
        }

        public AdviceDependencyAttribute( AspectDependencyAction action, AspectDependencyPosition position, string adviceMethod )
            : base( action, position )
        {
            this.AdviceMethodName = adviceMethod;
        }

        public string AdviceMethodName { get; }
    }

    /// <summary>
    /// Says that the aspect class carrying it plays a role (see <see cref="StandardRoles"/>).
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = true, Inherited = true )]
    public sealed class ProvideAspectRoleAttribute : AspectDependencyAttribute
    {
        public ProvideAspectRoleAttribute( string aspectRole )
            : base( AspectDependencyAction.None )
        {
            this.Role = aspectRole;
        }

        public string Role { get; }
    }

    /// <summary>
    /// Names of the roles that aspects commonly play.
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
    /// Names of the effects that advices have on the code, used by effect dependencies.
    /// </summary>
    public static class StandardEffects
    {
        public static string GetMemberImportEffect( string memberName ) => "ImportMember:" + memberName;

        public static string GetMemberIntroductionEffect( string memberName ) => "IntroduceMember:" + memberName;

        public static string GetInterfaceIntroductionEffect( string interfaceName ) => "IntroduceInterface:" + interfaceName;
    }
}

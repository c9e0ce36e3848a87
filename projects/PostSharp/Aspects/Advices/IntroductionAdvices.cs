using System;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Advices
{
    /// <summary>
    /// Introduces the member of the aspect class that carries it into the target type.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = false, Inherited = true )]
    public sealed class IntroduceMemberAttribute : Advice, IIntroduceMemberAdviceProperties
    {
        public Visibility Visibility { get; set; } = Visibility.Public;

        public bool IsVirtual { get; set; }

        public MemberOverrideAction OverrideAction { get; set; }
    }

    /// <summary>
    /// What the weaver reads from an <see cref="IntroduceMemberAttribute"/> advice (or an
    /// <see cref="IntroduceMethodAdviceInstance"/>).
    /// </summary>
    public interface IIntroduceMemberAdviceProperties
    {
        Visibility Visibility { get; }

        bool IsVirtual { get; }

        MemberOverrideAction OverrideAction { get; }
    }

    /// <summary>
    /// Kinds of members of the target type that an import looks for.
    /// </summary>
    [Flags]
    public enum ImportKind
    {
        None = 0,
        Field = 1,
        Property = 2,
        Event = 4,
        Method = 8
    }

    /// <summary>
    /// Makes the target type implement an interface, which the aspect implements on its behalf.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = true, Inherited = true )]
    public sealed class IntroduceInterfaceAttribute : Advice
    {
        public IntroduceInterfaceAttribute( Type interfaceType )
        {
            this.InterfaceType = interfaceType;
        }

        public Type InterfaceType { get; }

        public InterfaceOverrideAction OverrideAction { get; set; }

        public InterfaceOverrideAction AncestorOverrideAction { get; set; }

        public bool IsProtected { get; set; }

        public int LinesOfCodeAvoided { get; set; }
    }

    /// <summary>
    /// When members are imported relatively to the introductions of the same aspect: by default after them (the
    /// member the aspect introduces or overrides), else before them (the member the type had before).
    /// </summary>
    public enum ImportMemberOrder
    {
        Default,
        AfterIntroductions = Default,
        BeforeIntroductions
    }

    /// <summary>
    /// What the weaver reads from an <see cref="ImportMemberAttribute"/> advice.
    /// </summary>
    public interface IImportMemberAdviseProperties
    {
        /// <summary>
        /// Gets the names of the member of the target type to import, tried in order.
        /// </summary>
        string[] MemberNames { get; }

        bool IsRequired { get; }

        ImportMemberOrder Order { get; }
    }

    /// <summary>
    /// Binds the field of the aspect class that carries it (a delegate, <c>Property&lt;T&gt;</c> or
    /// <c>Event&lt;T&gt;</c>) to a member of the target type.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field, AllowMultiple = false, Inherited = true )]
    public sealed class ImportMemberAttribute : Advice, IImportMemberAdviseProperties
    {
        public ImportMemberAttribute( string memberName )
        {
            this.MemberName = memberName;
        }

        public string MemberName { get; }

        string[] IImportMemberAdviseProperties.MemberNames => new[] { this.MemberName };

        public bool IsRequired { get; set; }

        public ImportMemberOrder Order { get; set; }
    }

    /// <summary>
    /// Base class of the attributes, on advice methods, that select the elements the advice applies to.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = false, Inherited = true )]
    public abstract class Pointcut : Attribute
    {
    }

    /// <summary>
    /// Pointcut given by a method of the aspect that returns the targets (an <c>IEnumerable</c> of reflection objects).
    /// </summary>
    public sealed class MethodPointcut : Pointcut
    {
        public MethodPointcut( string methodName )
        {
            this.MethodName = methodName;
        }

        public string MethodName { get; }
    }

    /// <summary>
    /// Pointcut given like the properties of a multicast attribute, relatively to the target of the aspect.
    /// </summary>
    public sealed class MulticastPointcut : Pointcut
    {
        public string MemberName { get; set; }

        public Extensibility.MulticastTargets Targets { get; set; }

        public Extensibility.MulticastAttributes Attributes { get; set; }
    }

    /// <summary>
    /// Base class of the attributes on advice parameters that ask the weaver to pass a value.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false, Inherited = true )]
    public abstract class AdviceParameterAttribute : Attribute
    {
    }

    /// <summary>On a parameter of a location advice: the <see cref="PostSharp.Reflection.DeclarationIdentifier"/> of the location.</summary>
    public sealed class DeclarationIdentifierAttribute : AdviceParameterAttribute
    {
    }
}

using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Aspects.Advices
{
    // Advices are methods of aspect classes marked with these custom attributes; the weaver reads them at build time
    // and weaves calls to the marked methods. Pointcuts (MethodPointcut, MulticastPointcut, SelfPointcut) select the
    // elements an advice applies to; the parameter attributes tell what the woven code passes to each parameter.

    /// <summary>
    /// Base class of the custom attributes that mark advice methods.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Field, AllowMultiple = true, Inherited = true )]
    public abstract class Advice : Attribute
    {
        /// <summary>
        /// Gets or sets the name of the master advice of the group that this advice belongs to (the advice that bears
        /// the pointcut).
        /// </summary>
        public string Master { get; set; }

        /// <summary>
        /// Gets or sets the number of lines of code that the advice saves at each target (a metric).
        /// </summary>
        public int LinesOfCodeAvoided { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// Base class of advices that apply to the method selected by a pointcut, with the kinds of state machines they
    /// apply to.
    /// </summary>
    public abstract class MethodLevelAdvice : Advice
    {
        private SemanticallyAdvisedMethodKinds? semanticallyAdvisedMethodKinds;

        public SemanticallyAdvisedMethodKinds SemanticallyAdvisedMethodKinds
        {
            get { return this.semanticallyAdvisedMethodKinds ?? SemanticallyAdvisedMethodKinds.Default; }
            set { this.semanticallyAdvisedMethodKinds = value; }
        }
    }

    public sealed class OnMethodEntryAdvice : MethodLevelAdvice
    {
    }

    public sealed class OnMethodExitAdvice : MethodLevelAdvice
    {
    }

    public sealed class OnMethodSuccessAdvice : MethodLevelAdvice
    {
    }

    public sealed class OnMethodExceptionAdvice : MethodLevelAdvice
    {
    }

    public sealed class OnMethodYieldAdvice : MethodLevelAdvice
    {
    }

    public sealed class OnMethodResumeAdvice : MethodLevelAdvice
    {
    }

    public sealed class OnMethodInvokeAdvice : MethodLevelAdvice
    {
    }

    public sealed class OnLocationGetValueAdvice : Advice
    {
    }

    public sealed class OnLocationSetValueAdvice : Advice
    {
    }

    public sealed class OnEventAddHandlerAdvice : Advice
    {
    }

    public sealed class OnEventRemoveHandlerAdvice : Advice
    {
    }

    public sealed class OnEventInvokeHandlerAdvice : Advice
    {
    }

    /// <summary>
    /// Advice called when the aspects of an instance are initialized (see <see cref="AspectInitializationReason"/>).
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class InitializeAspectInstanceAdvice : Advice
    {
    }

    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class OnAspectsInitializedAdvice : Advice
    {
    }

    /// <summary>
    /// Advice called when the outermost constructor of an instance has completed.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class OnInstanceConstructedAdvice : Advice
    {
    }

    [AttributeUsage( AttributeTargets.Method, AllowMultiple = false, Inherited = false )]
    public sealed class OnInstanceLocationInitializedAdvice : Advice
    {
    }

    /// <summary>
    /// Base class of pointcuts: they select the elements to which an advice applies.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Field, AllowMultiple = false, Inherited = true )]
    public abstract class Pointcut : Attribute
    {
    }

    /// <summary>
    /// Pointcut given by a method of the aspect that returns the selected elements.
    /// </summary>
    public sealed class MethodPointcut : Pointcut
    {
        public MethodPointcut( string methodName )
        {
            this.MethodName = methodName;
        }

        public string MethodName { get; private set; }
    }

    /// <summary>
    /// Pointcut that selects, like a multicast attribute, the members of the target type by name and attributes.
    /// </summary>
    public sealed class MulticastPointcut : Pointcut
    {
        public MulticastTargets Targets { get; set; }

        public string MemberName { get; set; }

        public MulticastAttributes Attributes { get; set; }
    }

    /// <summary>
    /// Pointcut that selects the element to which the aspect is applied.
    /// </summary>
    public sealed class SelfPointcut : Pointcut
    {
    }

    /// <summary>
    /// Order of an import relative to the introductions of the same aspect.
    /// </summary>
    public enum ImportMemberOrder
    {
        Default,
        BeforeIntroductions,
        AfterIntroductions
    }

    /// <summary>
    /// What happens when an introduced member already stands in the target type.
    /// </summary>
    public enum MemberOverrideAction
    {
        Default,
        Fail,
        Ignore,
        OverrideOrFail,
        OverrideOrIgnore
    }

    /// <summary>
    /// What happens when an introduced interface is already implemented by the target type.
    /// </summary>
    public enum InterfaceOverrideAction
    {
        Default,
        Fail,
        Ignore
    }

    /// <summary>
    /// What happens when a copied custom attribute already stands on the target.
    /// </summary>
    public enum CustomAttributeOverrideAction
    {
        Default,
        Fail,
        Ignore,
        Add,
        MergeAddProperty,
        MergeReplaceProperty
    }

    /// <summary>
    /// Reason for which the aspects of an instance are initialized.
    /// </summary>
    public enum AspectInitializationReason
    {
        Constructor,
        Manual,
        Clone,
        Deserialize,
        Deserialization = Deserialize,
        Construction = Constructor,
        MemberwiseClone = Clone,
        ProtectedMethod = Manual
    }

    /// <summary>
    /// Properties of an import advice, as the weaver reads them.
    /// </summary>
    public interface IImportMemberAdviseProperties
    {
        string MemberName { get; }

        bool IsRequired { get; }

        ImportMemberOrder Order { get; }
    }

    /// <summary>
    /// Properties of an introduction advice, as the weaver reads them.
    /// </summary>
    public interface IIntroduceMemberAdviceProperties
    {
        Visibility Visibility { get; }

        bool IsVirtual { get; }

        MemberOverrideAction OverrideAction { get; }
    }

    /// <summary>
    /// Imports a member of the target type into a field of the aspect (a delegate or an <c>Property</c>/<c>Event</c>
    /// accessor), so that the aspect can call it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Field, AllowMultiple = false, Inherited = true )]
    public sealed class ImportMemberAttribute : Advice, IImportMemberAdviseProperties
    {
        public ImportMemberAttribute( string memberName )
        {
            this.MemberName = memberName;
        }

        public string MemberName { get; private set; }

        public bool IsRequired { get; set; }

        public ImportMemberOrder Order { get; set; }
    }

    /// <summary>
    /// Introduces the marked member of the aspect into the target type.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = false, Inherited = true )]
    public sealed class IntroduceMemberAttribute : Advice, IIntroduceMemberAdviceProperties
    {
        public IntroduceMemberAttribute()
        {
            this.Visibility = Visibility.Public;
        }

        public Visibility Visibility { get; set; }

        public bool IsVirtual { get; set; }

        public MemberOverrideAction OverrideAction { get; set; }
    }

    /// <summary>
    /// Introduces an interface into the target type; the aspect implements it.
    /// </summary>
    [AttributeUsage( AttributeTargets.Class, AllowMultiple = true, Inherited = true )]
    public sealed class IntroduceInterfaceAttribute : Attribute
    {
        public IntroduceInterfaceAttribute( Type interfaceType )
        {
            this.InterfaceType = interfaceType;
        }

        public Type InterfaceType { get; private set; }

        public InterfaceOverrideAction OverrideAction { get; set; }

        public InterfaceOverrideAction AncestorOverrideAction { get; set; }

        public bool IsProtected { get; set; }
    }

    /// <summary>
    /// Copies the custom attributes of a type from the aspect's introduced members to the target.
    /// </summary>
    [AttributeUsage( AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event, AllowMultiple = true, Inherited = true )]
    public sealed class CopyCustomAttributesAttribute : Attribute
    {
        public CopyCustomAttributesAttribute( Type attributeType )
        {
            this.AttributeType = attributeType;
        }

        public Type AttributeType { get; private set; }

        public CustomAttributeOverrideAction OverrideAction { get; set; }
    }

    /// <summary>
    /// Base class of the custom attributes that tell what the woven code passes to a parameter of an advice.
    /// </summary>
    [AttributeUsage( AttributeTargets.Parameter, AllowMultiple = false, Inherited = true )]
    public abstract class AdviceParameterAttribute : Attribute
    {
    }

    /// <summary>
    /// The parameter receives an argument of the advised method, by its position.
    /// </summary>
    public sealed class ArgumentAttribute : AdviceParameterAttribute
    {
        public ArgumentAttribute( int index )
        {
            this.Index = index;
        }

        public int Index { get; private set; }
    }

    /// <summary>
    /// The parameter receives the return value of the advised method.
    /// </summary>
    public sealed class ReturnValueAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>
    /// The parameter receives the instance on which the advised method runs.
    /// </summary>
    public sealed class ThisAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>
    /// The parameter receives the binding of the advised element.
    /// </summary>
    public sealed class BindingAttribute : AdviceParameterAttribute
    {
    }

    public sealed class FlowBehaviorAttribute : AdviceParameterAttribute
    {
    }

    public sealed class DeclarationNameAttribute : AdviceParameterAttribute
    {
    }

    public sealed class DeclarationIdentifierAttribute : AdviceParameterAttribute
    {
    }

    public sealed class AsyncCallIdAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>
    /// The parameter receives the awaiter that the advised async method awaits.
    /// </summary>
    public sealed class AwaiterAttribute : AdviceParameterAttribute
    {
    }

    public sealed class AwaitedTaskAttribute : AdviceParameterAttribute
    {
    }

    public sealed class AwaitedMethodAttribute : AdviceParameterAttribute
    {
    }

    /// <summary>
    /// Scope of the state that an advice parameter marked with <see cref="StateAttribute"/> shares with the other
    /// advices of its group.
    /// </summary>
    public enum StateScope
    {
        Method,
        MethodInvocation
    }

    /// <summary>
    /// The parameter (by reference) holds state that the advices of one group share.
    /// </summary>
    public sealed class StateAttribute : AdviceParameterAttribute
    {
        public StateAttribute( StateScope scope )
        {
            this.Scope = scope;
        }

        public StateScope Scope { get; private set; }
    }

    /// <summary>
    /// An advice given programmatically by an <see cref="IAdviceProvider"/>.
    /// </summary>
    public abstract class AdviceInstance
    {
        internal AdviceInstance()
        {
        }
    }

    /// <summary>
    /// Introduces a method of the aspect into the target type.
    /// </summary>
    public sealed class IntroduceMethodAdviceInstance : AdviceInstance, IIntroduceMemberAdviceProperties
    {
        public IntroduceMethodAdviceInstance( MethodInfo aspectMethod, Visibility visibility, bool isVirtual, MemberOverrideAction overrideAction )
        {
            this.AspectMethod = aspectMethod;
            this.Visibility = visibility;
            this.IsVirtual = isVirtual;
            this.OverrideAction = overrideAction;
        }

        public MethodInfo AspectMethod { get; private set; }

        public Visibility Visibility { get; private set; }

        public bool IsVirtual { get; private set; }

        public MemberOverrideAction OverrideAction { get; private set; }
    }

    /// <summary>
    /// Imports a method of the target type into a field of the aspect.
    /// </summary>
    public sealed class ImportMethodAdviceInstance : AdviceInstance, IImportMemberAdviseProperties
    {
        public ImportMethodAdviceInstance( FieldInfo aspectField, string memberName, bool isRequired, ImportMemberOrder order )
        {
            this.AspectField = aspectField;
            this.MemberName = memberName;
            this.IsRequired = isRequired;
            this.Order = order;
        }

        public FieldInfo AspectField { get; private set; }

        public string MemberName { get; private set; }

        public bool IsRequired { get; private set; }

        public ImportMemberOrder Order { get; private set; }
    }

    /// <summary>
    /// Imports a location (field or property) of the target type into a field of the aspect.
    /// </summary>
    public sealed class ImportLocationAdviceInstance : AdviceInstance
    {
        public ImportLocationAdviceInstance( FieldInfo aspectField, LocationInfo location )
        {
            this.AspectField = aspectField;
            this.Location = location;
        }

        public FieldInfo AspectField { get; private set; }

        public LocationInfo Location { get; private set; }
    }

    /// <summary>
    /// Introduces an interface into the target type.
    /// </summary>
    public sealed class IntroduceInterfaceAdviceInstance : AdviceInstance
    {
        public IntroduceInterfaceAdviceInstance( Type interfaceType, InterfaceOverrideAction overrideAction, InterfaceOverrideAction ancestorOverrideAction )
        {
            this.InterfaceType = interfaceType;
            this.OverrideAction = overrideAction;
            this.AncestorOverrideAction = ancestorOverrideAction;
        }

        public Type InterfaceType { get; private set; }

        public InterfaceOverrideAction OverrideAction { get; private set; }

        public InterfaceOverrideAction AncestorOverrideAction { get; private set; }
    }

    /// <summary>
    /// Aspect that gives advices programmatically, at build time.
    /// </summary>
    public interface IAdviceProvider
    {
        IEnumerable<AdviceInstance> ProvideAdvices( object targetElement );
    }
}

using System;
using System.Diagnostics;
using System.Reflection;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Serialization;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of aspects that are custom attributes. The weaver validates and initializes them at build time
    /// (<c>CompileTimeValidate</c>, <c>CompileTimeInitialize</c>) and reads their configuration
    /// (<see cref="CreateAspectConfiguration"/>); the woven code calls their advices at run time.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [MulticastAttributeUsage( MulticastTargets.All )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    public abstract class Aspect : MulticastAttribute, IAspect, IAspectBuildSemantics
    {
        /// <summary>
        /// Gets or sets the priority of the aspect among the aspects applied to the same element (lower first).
        /// </summary>
        public int AspectPriority { get; set; }

        /// <summary>
        /// Creates the configuration object of this aspect; derived aspect classes return their kind of
        /// configuration.
        /// </summary>
        protected virtual AspectConfiguration CreateAspectConfiguration()
        {
            return new AspectConfiguration();
        }

        /// <summary>
        /// Fills the configuration object with the settings of this aspect for a given target element.
        /// </summary>
        protected virtual void SetAspectConfiguration( AspectConfiguration aspectConfiguration, object targetElement )
        {
            if ( this.AspectPriority != 0 )
                aspectConfiguration.AspectPriority = this.AspectPriority;
        }

        AspectConfiguration IAspectBuildSemantics.GetAspectConfiguration( object targetElement )
        {
            AspectConfiguration configuration = this.CreateAspectConfiguration();
            this.SetAspectConfiguration( configuration, targetElement );
            return configuration;
        }

        bool IValidableAnnotation.CompileTimeValidate( object target )
        {
            return this.CompileTimeValidateTarget( target );
        }

        /// <summary>
        /// Dispatches the build-time validation to the typed <c>CompileTimeValidate</c> method of the aspect level.
        /// </summary>
        internal virtual bool CompileTimeValidateTarget( object target )
        {
            return true;
        }
    }

    /// <summary>
    /// Base class of aspects applied to types.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [MulticastAttributeUsage( MulticastTargets.Class | MulticastTargets.Struct | MulticastTargets.Interface )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true, Inherited = false )]
    public abstract class TypeLevelAspect : Aspect, ITypeLevelAspect
    {
        public virtual bool CompileTimeValidate( Type type )
        {
            return true;
        }

        public virtual void CompileTimeInitialize( Type type, AspectInfo aspectInfo )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        public virtual void RuntimeInitialize( Type type )
        {
        }

        internal override bool CompileTimeValidateTarget( object target )
        {
            Type type = target as Type;
            return type == null || this.CompileTimeValidate( type );
        }
    }

    /// <summary>
    /// Base class of aspects applied to methods.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [MulticastAttributeUsage( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface, AllowMultiple = true, Inherited = false )]
    public abstract class MethodLevelAspect : Aspect, IMethodLevelAspect
    {
        public virtual bool CompileTimeValidate( MethodBase method )
        {
            return true;
        }

        public virtual void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        public virtual void RuntimeInitialize( MethodBase method )
        {
        }

        internal override bool CompileTimeValidateTarget( object target )
        {
            MethodBase method = target as MethodBase;
            return method == null || this.CompileTimeValidate( method );
        }
    }

    /// <summary>
    /// Base class of aspects applied to locations (fields, properties and parameters).
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [MulticastAttributeUsage( MulticastTargets.Field | MulticastTargets.Property )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.Interface, AllowMultiple = true, Inherited = false )]
    public abstract class LocationLevelAspect : Aspect, ILocationLevelAspect
    {
        public virtual bool CompileTimeValidate( LocationInfo locationInfo )
        {
            return true;
        }

        public virtual void CompileTimeInitialize( LocationInfo targetLocation, AspectInfo aspectInfo )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        public virtual void RuntimeInitialize( LocationInfo locationInfo )
        {
        }

        internal override bool CompileTimeValidateTarget( object target )
        {
            LocationInfo location = target as LocationInfo ?? LocationInfo.ToLocationInfo( target );
            return location == null || this.CompileTimeValidate( location );
        }
    }

    /// <summary>
    /// Base class of aspects applied to events.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [MulticastAttributeUsage( MulticastTargets.Event )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Event | AttributeTargets.Interface, AllowMultiple = true, Inherited = false )]
    public abstract class EventLevelAspect : Aspect, IEventLevelAspect
    {
        public virtual bool CompileTimeValidate( EventInfo targetEvent )
        {
            return true;
        }

        public virtual void CompileTimeInitialize( EventInfo targetEvent, AspectInfo aspectInfo )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        public virtual void RuntimeInitialize( EventInfo eventInfo )
        {
        }

        internal override bool CompileTimeValidateTarget( object target )
        {
            EventInfo eventInfo = target as EventInfo;
            return eventInfo == null || this.CompileTimeValidate( eventInfo );
        }
    }

    /// <summary>
    /// Base class of aspects applied to assemblies.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [MulticastAttributeUsage( MulticastTargets.Assembly )]
    [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = true, Inherited = false )]
    public abstract class AssemblyLevelAspect : Aspect, IAssemblyLevelAspect
    {
        public virtual bool CompileTimeValidate( Assembly assembly )
        {
            return true;
        }

        public virtual void CompileTimeInitialize( Assembly assembly, AspectInfo aspectInfo )
        {
        }

        internal override bool CompileTimeValidateTarget( object target )
        {
            Assembly assembly = target as Assembly;
            return assembly == null || this.CompileTimeValidate( assembly );
        }
    }

    /// <summary>
    /// Aspect whose implementation stands in another type, named by its configuration.
    /// </summary>
    [Serializable]
    public abstract class ExternalAspect : Aspect
    {
    }

    /// <summary>
    /// Information about the way an aspect is applied, given to <c>CompileTimeInitialize</c>.
    /// </summary>
    public class AspectInfo
    {
    }

    /// <summary>
    /// Aspect that, applied to a method, runs its advices when the method starts (<see cref="OnEntry"/>), when it
    /// returns (<see cref="OnSuccess"/>) or throws (<see cref="OnException"/>), and in any case when it ends
    /// (<see cref="OnExit"/>); on state machines also when they yield and resume. The woven method creates one
    /// <see cref="MethodExecutionArgs"/> per call and reads its <see cref="MethodExecutionArgs.FlowBehavior"/>.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof(OnMethodBoundaryAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor, TargetMemberAttributes = MulticastAttributes.NonAbstract )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface, AllowMultiple = true, Inherited = false )]
    public abstract class OnMethodBoundaryAspect : MethodLevelAspect, IOnStateMachineBoundaryAspect
    {
        /// <summary>
        /// Gets or sets whether the advices run around each step of a state machine (async and iterator methods)
        /// rather than around the method that creates it.
        /// </summary>
        public bool ApplyToStateMachine { get; set; }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreAdvice )]
        public virtual void OnEntry( MethodExecutionArgs args )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreAdvice )]
        public virtual void OnExit( MethodExecutionArgs args )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreAdvice )]
        public virtual void OnSuccess( MethodExecutionArgs args )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreAdvice )]
        public virtual void OnException( MethodExecutionArgs args )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreAdvice )]
        public virtual void OnYield( MethodExecutionArgs args )
        {
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreAdvice )]
        public virtual void OnResume( MethodExecutionArgs args )
        {
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new OnMethodBoundaryAspectConfiguration();
        }

        protected override void SetAspectConfiguration( AspectConfiguration aspectConfiguration, object targetElement )
        {
            base.SetAspectConfiguration( aspectConfiguration, targetElement );
            ( (OnMethodBoundaryAspectConfiguration) aspectConfiguration ).ApplyToStateMachine = this.ApplyToStateMachine;
        }
    }

    /// <summary>
    /// Aspect that, applied to a method, runs <see cref="OnException"/> when an exception of
    /// <see cref="GetExceptionType"/> escapes the method; the advice decides through
    /// <see cref="MethodExecutionArgs.FlowBehavior"/> whether the exception is rethrown, replaced or swallowed.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof(OnExceptionAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor, TargetMemberAttributes = MulticastAttributes.NonAbstract )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface, AllowMultiple = true, Inherited = false )]
    public abstract class OnExceptionAspect : MethodLevelAspect, IOnExceptionAspect
    {
        public bool ApplyToStateMachine { get; set; }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        [MethodExecutionAdviceOptimization( MethodExecutionAdviceOptimizations.IgnoreAdvice )]
        public virtual void OnException( MethodExecutionArgs args )
        {
        }

        /// <summary>
        /// Gets the type of the exceptions that <see cref="OnException"/> handles (by default every
        /// <see cref="Exception"/>).
        /// </summary>
        public virtual Type GetExceptionType( MethodBase targetMethod )
        {
            return typeof(Exception);
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new OnExceptionAspectConfiguration();
        }

        protected override void SetAspectConfiguration( AspectConfiguration aspectConfiguration, object targetElement )
        {
            base.SetAspectConfiguration( aspectConfiguration, targetElement );
            OnExceptionAspectConfiguration configuration = (OnExceptionAspectConfiguration) aspectConfiguration;
            configuration.ApplyToStateMachine = this.ApplyToStateMachine;

            MethodBase method = targetElement as MethodBase;
            if ( method != null )
                configuration.ExceptionType = TypeIdentity.FromType( this.GetExceptionType( method ) );
        }
    }

    /// <summary>
    /// Aspect that, applied to a method, replaces its body by a call to <see cref="OnInvoke"/>; the advice calls the
    /// original body through <see cref="MethodInterceptionArgs.Proceed"/>.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof(MethodInterceptionAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.NonAbstract )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface, AllowMultiple = true, Inherited = false )]
    public abstract class MethodInterceptionAspect : MethodLevelAspect, IAsyncMethodInterceptionAspect
    {
        [HasInherited]
        [RequiresMethodInterceptionAdviceAnalysis]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        [MethodInterceptionAdviceOptimization( MethodInterceptionAdviceOptimizations.IgnoreAdvice )]
        public virtual void OnInvoke( MethodInterceptionArgs args )
        {
            args.Proceed();
        }

        /// <summary>
        /// Advice of async methods; by default it awaits the intercepted method.
        /// </summary>
        [HasInherited]
        [RequiresMethodInterceptionAdviceAnalysis]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        public virtual System.Threading.Tasks.Task OnInvokeAsync( MethodInterceptionArgs args )
        {
            return args.ProceedAsync();
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new MethodInterceptionAspectConfiguration();
        }
    }

    /// <summary>
    /// Aspect that, applied to an event, intercepts the addition and removal of handlers and their invocation.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof(EventInterceptionAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Event, TargetMemberAttributes = MulticastAttributes.NonAbstract )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Event | AttributeTargets.Interface, AllowMultiple = true, Inherited = false )]
    public abstract class EventInterceptionAspect : EventLevelAspect, IEventInterceptionAspect
    {
        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        [RequiresEventInterceptionAdviceAnalysis]
        public virtual void OnAddHandler( EventInterceptionArgs args )
        {
            args.ProceedAddHandler();
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        [RequiresEventInterceptionAdviceAnalysis]
        public virtual void OnRemoveHandler( EventInterceptionArgs args )
        {
            args.ProceedRemoveHandler();
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.RunToTarget )]
        [RequiresEventInterceptionAdviceAnalysis]
        public virtual void OnInvokeHandler( EventInterceptionArgs args )
        {
            args.ProceedInvokeHandler();
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new EventInterceptionAspectConfiguration();
        }
    }
}

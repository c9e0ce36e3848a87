/*
 * Base class for aspects that intercept an event. Each of the three advices by default only calls
 * the matching Proceed method on EventInterceptionArgs, so a subclass overrides just the advices
 * it needs and leaves the rest to the underlying event. Build-time validation reaches
 * CompileTimeValidate through CompileTimeValidateCore, which casts the untyped target to
 * EventInfo. CreateAspectConfiguration supplies this aspect kind's configuration object.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Serialization;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Aspect whose advices run instead of adding, removing and invoking the handlers of the target event.
    /// </summary>
    [Serializable]
    [Serializer( null )]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [AspectConfigurationAttributeType( typeof(EventInterceptionAspectConfigurationAttribute) )]
    [MulticastAttributeUsage( MulticastTargets.Event, AllowMultiple = true )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Event |
                     AttributeTargets.Interface, AllowMultiple = true )]
    public abstract class EventInterceptionAspect : Aspect, IEventInterceptionAspect, IEventLevelAspectBuildSemantics
    {
        public virtual void OnAddHandler( EventInterceptionArgs args )
        {
            // Passes on args.Handler as it stands, so an override that changes Handler and then
            // calls the base method passes on the changed delegate.
            args.ProceedAddHandler();
        }

        public virtual void OnRemoveHandler( EventInterceptionArgs args )
        {
            args.ProceedRemoveHandler();
        }

        public virtual void OnInvokeHandler( EventInterceptionArgs args )
        {
            args.ProceedInvokeHandler();
        }

        public virtual void CompileTimeInitialize( EventInfo targetEvent, AspectInfo aspectInfo )
        {
        }

        /// <summary>
        /// The default accepts every event target.
        /// </summary>
        public virtual bool CompileTimeValidate( EventInfo targetEvent )
        {
            return true;
        }

        public virtual void RuntimeInitialize( EventInfo eventInfo )
        {
        }

        internal override bool CompileTimeValidateCore( object target )
        {
            // The cast throws InvalidCastException when the target is not an EventInfo; a null
            // target passes the cast as null.
            return this.CompileTimeValidate( (EventInfo) target );
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new EventInterceptionAspectConfiguration();
        }
    }
}

/*
 * Base for class-level aspects that keep one aspect object per target instance. The shared aspect
 * acts as a prototype: CreateInstance makes a shallow copy of it and binds the copy to the
 * instance carried in the advice arguments. RuntimeInitializeInstance and OnCloned are empty
 * virtual hooks for subclasses.
 */
using System;
using System.Diagnostics;
using PostSharp.Aspects.Configuration;
using PostSharp.Aspects.Internals;
using PostSharp.Extensibility;
using PostSharp.Serialization;

namespace PostSharp.Aspects
{
    [Serializable]
    [Serializer( null )]
    [DebuggerNonUserCode, DebuggerStepThrough]
    [MulticastAttributeUsage( MulticastTargets.Class, AllowExternalAssemblies = false )]
    [HasInherited]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = true )]
    public abstract class InstanceLevelAspect : TypeLevelAspect, ICloneAwareAspect, IInstanceScopedAspect
    {
        /// <summary>
        /// Holds the object this aspect copy is bound to. Both serializers skip it, so a serialized
        /// prototype carries no instance.
        /// </summary>
        [NonSerialized]
        [PNonSerialized]
        private object instance;

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        [CreateInstanceOptimization( CreateInstanceOptimizations.None )]
        [RequiresCreateInstanceAnalysis]
        public virtual object CreateInstance( AdviceArgs adviceArgs )
        {
            // MemberwiseClone is shallow, so reference-type fields in subclasses are shared
            // between the prototype and every copy.
            InstanceLevelAspect aspect = (InstanceLevelAspect) this.MemberwiseClone();
            aspect.instance = adviceArgs.Instance;
            return aspect;
        }

        [HasInherited]
        [RequiresDebuggerEnhancement( DebuggerStepOverAspectBehavior.StepOut )]
        public virtual void RuntimeInitializeInstance()
        {
        }

        public virtual void OnCloned( ICloneAwareAspect source )
        {
        }

        protected override AspectConfiguration CreateAspectConfiguration()
        {
            return new AspectConfiguration();
        }

        public object Instance
        {
            get { return this.instance; }
        }
    }
}

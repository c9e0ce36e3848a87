/*
 * Gives aspects on methods and constructors empty defaults for their build-time and run-time
 * hooks, and routes the untyped validation call to the typed CompileTimeValidate, which accepts
 * every method unless a subclass overrides it.
 */
using System;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of the aspects applied to methods.
    /// </summary>
    [Serializable]
    [MulticastAttributeUsage( MulticastTargets.Method | MulticastTargets.InstanceConstructor | MulticastTargets.StaticConstructor )]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method |
                     AttributeTargets.Constructor | AttributeTargets.Property | AttributeTargets.Event | AttributeTargets.Interface,
                     AllowMultiple = true )]
    public abstract class MethodLevelAspect : Aspect, IMethodLevelAspect, IMethodLevelAspectBuildSemantics
    {
        public virtual void CompileTimeInitialize( MethodBase method, AspectInfo aspectInfo )
        {
        }

        public virtual bool CompileTimeValidate( MethodBase method )
        {
            return true;
        }

        public virtual void RuntimeInitialize( MethodBase method )
        {
        }

        internal override bool CompileTimeValidateCore( object target )
        {
            // MethodInfo and ConstructorInfo both derive from MethodBase, so method and
            // constructor targets pass this cast; any other object throws InvalidCastException.
            return this.CompileTimeValidate( (MethodBase) target );
        }
    }
}

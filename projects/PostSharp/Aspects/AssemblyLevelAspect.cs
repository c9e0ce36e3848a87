/*
 * Base class for assembly aspects: the validation that Aspect forwards to CompileTimeValidateCore
 * arrives here, casts its target to Assembly and calls the overridable CompileTimeValidate, which
 * by default accepts every assembly.
 */
using System;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of the aspects applied to assemblies.
    /// </summary>
    [Serializable]
    [MulticastAttributeUsage( MulticastTargets.Assembly )]
    [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = true )]
    public abstract class AssemblyLevelAspect : Aspect, IAssemblyLevelAspect, IAssemblyLevelAspectBuildSemantics
    {
        public virtual void CompileTimeInitialize( Assembly assembly, AspectInfo aspectInfo )
        {
        }

        public virtual bool CompileTimeValidate( Assembly assembly )
        {
            return true;
        }

        internal override bool CompileTimeValidateCore( object target )
        {
            // A target that is not an Assembly makes this cast throw InvalidCastException.
            return this.CompileTimeValidate( (Assembly) target );
        }
    }
}

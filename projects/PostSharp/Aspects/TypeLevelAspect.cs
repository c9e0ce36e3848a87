using System;
using PostSharp.Extensibility;

namespace PostSharp.Aspects
{
    /// <summary>
    /// Base class of the aspects applied to types.
    /// </summary>
    [Serializable]
    [MulticastAttributeUsage( MulticastTargets.Class | MulticastTargets.Struct | MulticastTargets.Interface )]
    [AttributeUsage( AttributeTargets.Assembly | AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = true )]
    public abstract class TypeLevelAspect : Aspect, ITypeLevelAspect, ITypeLevelAspectBuildSemantics
    {
        /// <summary>
        /// Initializes the aspect at build time, after it was validated.
        /// </summary>
        public virtual void CompileTimeInitialize( Type type, AspectInfo aspectInfo )
        {
        }

        /// <summary>
        /// Determines at build time whether the aspect may be applied to <paramref name="type"/>.
        /// </summary>
        public virtual bool CompileTimeValidate( Type type )
        {
            return true;
        }

        /// <summary>
        /// Initializes the aspect at run time, before its first advice runs.
        /// </summary>
        public virtual void RuntimeInitialize( Type type )
        {
        }

        internal override bool CompileTimeValidateCore( object target )
        {
            return this.CompileTimeValidate( (Type) target );
        }
    }
}

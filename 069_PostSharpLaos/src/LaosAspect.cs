using System;
using PostSharp.Extensibility;

namespace PostSharp.Laos
{
    /// <summary>
    /// Base class for all custom attributes acting as aspects on classes, structures and interfaces.
    /// </summary>
    /// <seealso cref="Aspect"/>
    /// <seealso cref="AspectSerializer"/>
    [Serializable]
    [Obsolete( "Replaced by PostSharp.Aspects.Aspect.", true )]
    public abstract class LaosAspect : PostSharp.Extensibility.MulticastAttribute, ILaosAspect, ILaosAspectBuildSemantics
    {
        /// <summary>
        /// The explicit interface implementation throws on its own. Overriding the virtual method
        /// below does not change calls made through the interface.
        /// </summary>
        bool ILaosAspectBuildSemantics.CompileTimeValidate( object target )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Throws unless a subclass overrides it.
        /// </summary>
        public virtual bool CompileTimeValidate( object target )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Explicit and not virtual, so subclasses cannot replace it.
        /// </summary>
        bool? ILaosAspectConfiguration.RequiresReflectionWrapper
        {
            get { throw new NotSupportedException(); }
        }
    }
}

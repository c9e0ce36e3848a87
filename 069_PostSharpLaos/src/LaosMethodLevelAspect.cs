using System;
using System.Diagnostics;
using System.Reflection;

namespace PostSharp.Laos
{
    /// <summary>
    /// Base class for all implementations of <see cref="ILaosWeavableAspect"/> that also implement <see cref="ILaosMethodLevelAspect"/>.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode]
    [Obsolete( "Replaced by PostSharp.Aspects.MethodLevelAspect.", true )]
    public abstract class LaosMethodLevelAspect : LaosWeavableAspect, ILaosMethodLevelAspect, ILaosMethodLevelAspectBuildSemantics
    {

        /// <summary>
        /// Validates a custom attribute based on its invocation semantics.
        /// This method is implicitly invoked by the PostSharp Core framework.
        /// This method is not a user level API, calling it explicitly can
        /// cause inconsistent behavior in the PostSharp Core framework.
        /// </summary>
        /// <param name="method">The method on which the <see cref="LaosMethodLevelAspect"/> was declared.</param>
        /// <returns>
        /// <b>true</b> if the custom attribute is valid with respect to its invocation 
        /// semantics, <b>false</b> if it is invalid.
        /// </returns>
        /// <remarks>
        /// If validation fails, the PostSharp Core framework will report an error to the tool user.
        /// </remarks>
        /// <exception cref="ArgumentNullException"><paramref name="method"/> is a <b>null</b>reference.</exception>
        public virtual bool CompileTimeValidate( MethodBase method )
        {
            // Virtual, so a subclass may replace the throw. The sealed object overload below never
            // forwards here, so an override is only reached when it is called with a MethodBase
            // directly.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Validates a custom attribute based on its externalized property
        /// <see cref="MulticastAttribute.AttributeTargetMemberAttributes"/>
        /// and <see cref="MulticastAttribute.AttributeTargetElements"/>. This method
        /// is implicitly invoked by the PostSharp Core framework. 
        /// This method is not a user level API, calling it 
        /// can cause inconsistent behavior in the PostSharp Core framework.
        /// </summary>
        /// <param name="target">Should be <see cref="MethodBase"/></param>
        /// <returns>Always <b>true</b>.</returns>
        public sealed override bool CompileTimeValidate( object target )
        {
            // Sealed. Subclasses cannot replace it, so any validation call that passes an object
            // always throws NotSupportedException, whatever the target is.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Method invoked at build time and used to initialize the current <see cref="LaosMethodLevelAspect"/>
        /// according to its semantics of usage. The method is invoked by the <see cref="PostSharp.AspectBroker"/><i>Singleton</i>.
        /// This method is not a user level API, calling it explicitly can lead to inconsistent 
        /// behavior at run time.
        /// </summary>
        /// <param name="method"><see cref="MethodBase"/> from which the current custom attribute is serialized.</param>
        /// <exception cref="ArgumentNullException"><paramref name="method"/> is a <b>null</b>reference.</exception>
        public virtual void CompileTimeInitialize( MethodBase method )
        {
            // Throws before the method is checked, so a null method also gives
            // NotSupportedException rather than ArgumentNullException. An override replaces this,
            // but nothing here calls it.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Method invoked at run time and used to wire, in the current object,
        /// references to the external context. The method is invoked by the
        /// <see cref="PostSharp.AspectBroker"/><i>Singleton</i>.
        /// This method is not a user level API, calling it explicitly can lead to inconsistent 
        /// behavior at run time.
        /// </summary>
        /// <param name="method"><see cref="MethodBase"/> from which the current custom attribute is serialized.</param>
        /// <exception cref="ArgumentNullException">The method is a <b>null</b>reference.</exception>
        public virtual void RuntimeInitialize( MethodBase method )
        {
           // Same rule as CompileTimeInitialize. The base throws for any method, including null,
           // and no shown code routes a run-time call to an override.
           throw new NotSupportedException();
        }

    }
}

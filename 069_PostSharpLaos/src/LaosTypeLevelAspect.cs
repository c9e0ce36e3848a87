using System;
using System.Diagnostics;

namespace PostSharp.Laos
{
    /// <summary>
    /// Base class for all serializable custom attribute classes that implement <see cref="ILaosWeavableAspect"/> and <see cref="ILaosTypeLevelAspect"/>.
    /// </summary>
    [Serializable]
    [DebuggerNonUserCode]
    [Obsolete("Replaced by Laos.Aspects.TypeLevelAspect.")]
    public abstract class LaosTypeLevelAspect : LaosWeavableAspect, ILaosTypeLevelAspect,
        ILaosTypeLevelAspectBuildSemantics
    {
        /// <summary>
        /// Validates a custom attribute based on its invocation semantics.
        /// This method is implicitly invoked by the PostSharp Core framework.
        /// This method is not a user level API, calling it explicitly can
        /// cause inconsistent behavior in the PostSharp Core framework.
        /// </summary>
        /// <param name="type">The type on which the <see cref="LaosTypeLevelAspect"/> was declared.</param>
        /// <returns>
        /// <b>true</b> if the custom attribute is valid with respect to its invocation 
        /// semantics, <b>false</b> if it is invalid.
        /// </returns>
        /// <remarks>
        /// If validation fails, the PostSharp Core framework will report an error to the tool user.
        /// </remarks>
        /// <exception cref="ArgumentNullException"><paramref name="type"/> is a <b>null</b>reference.</exception>
        public virtual bool CompileTimeValidate( Type type )
        {
            // Virtual, so a subclass may replace the throw. The sealed object overload below never
            // forwards here, so an override is only reached when it is called with a Type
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
        /// <param name="target">Should be <see cref="Type"/></param>
        /// <returns>Always <b>true</b>.</returns>
        public sealed override bool CompileTimeValidate( object target )
        {
            // Sealed. Subclasses cannot replace it, so any validation call that passes an object
            // always throws NotSupportedException, whatever the target is.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Method invoked at build time to initialize the current <see cref="LaosTypeLevelAspect"/>
        /// according to its semantics of usage. The method is invoked by the <see cref="AspectBroker"/><i>singleton</i>.
        /// This method is not a user level API, calling it explicitly can lead to inconsistent 
        /// behavior at run time.
        /// </summary>
        /// <param name="type"><see cref="Type"/> from which the current custom attribute is serialized.</param>
        /// <exception cref="ArgumentNullException"><paramref name="type"/> is a <b>null</b>reference.</exception>
        public virtual void CompileTimeInitialize( Type type )
        {
            // Throws before the type is checked, so a null type also gives NotSupportedException.
            // RuntimeInitialize below is the only member of this class that returns without
            // throwing; it does nothing and accepts null.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Method invoked at run time and used to wire, in the current object,
        /// references to the external context. The method is invoked by the
        /// <see cref="AspectBroker"/><i>singleton</i>.
        /// This method is not a user level API, calling it explicitly can lead to inconsistent 
        /// behavior at run time.
        /// </summary>
        /// <param name="type"><see cref="Type"/> from which the current custom attribute is serialized.</param>
        public virtual void RuntimeInitialize(Type type) 
        {
        }
    }
}

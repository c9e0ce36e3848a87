using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    /// <summary>
    /// Describes one interface to be introduced and how to react when the target type or one of its
    /// ancestors already implements it.
    /// </summary>
    internal sealed class IntroduceInterfaceSpecification
    {
        public IntroduceInterfaceSpecification( ITypeSignature interfaceType, InterfaceOverrideAction overrideAction, InterfaceOverrideAction ancestorOverrideAction )
        {
            this.InterfaceType = interfaceType;
            this.OverrideAction = overrideAction;
            this.AncestorOverrideAction = ancestorOverrideAction;
            // Computed once here. InterfaceType cannot change afterwards, so this set always
            // matches it.
            this.InheritedInterfaces = InterfaceHelper.GetAllImplementedInterfaces( interfaceType );
        }

        /// <summary>
        /// Gets the type of the introduced interface.
        /// </summary>
        public ITypeSignature InterfaceType { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether the interface must not be introduced because it already exists.
        /// </summary>
        public bool IsIgnored { get; set; }

        /// <summary>
        /// Gets the action to take when the interface exists.
        /// </summary>
        public InterfaceOverrideAction OverrideAction { get; private set; }

        /// <summary>
        /// Gets the action to take when the interface exists in the ancestors.
        /// </summary>
        public InterfaceOverrideAction AncestorOverrideAction { get; private set; }
        /// <summary>
        /// Gets the signature of the interface, considering generic type mapping.
        /// </summary>
        public ITypeSignature ExposedInterfaceType
        {
            get
            {
                return this.InterfaceType;
            }
        }

        /// <summary>
        /// Gets the collection of all interfaces inherited by <see cref="InterfaceType"/>.
        /// </summary>
        public Set<ITypeSignature> InheritedInterfaces { get; private set; }
    }
}

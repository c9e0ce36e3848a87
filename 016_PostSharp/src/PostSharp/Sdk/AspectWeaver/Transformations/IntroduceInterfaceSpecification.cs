/*
 * Holds the settings for introducing one interface into a type, and derives from them the types
 * the weaver exposes. The constructor fixes an accessor type: for a protected interface it is
 * IProtectedInterface<T> closed over the interface. Otherwise it is IComposed<T> when an
 * implementation accessor is requested, and it stays null when neither applies.
 * ExposedInterfaceType then yields the accessor for protected interfaces and the interface itself
 * otherwise. InheritedInterfaces lists every interface the introduced one brings with it.
 */
namespace PostSharp.Sdk.AspectWeaver.Transformations {
    using PostSharp.Aspects;
    using PostSharp.Aspects.Advices;
    using PostSharp.Sdk.AspectInfrastructure;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.CodeModel.Helpers;
    using PostSharp.Sdk.CodeModel.TypeSignatures;
    using PostSharp.Sdk.Collections;
    using System.Reflection;

    internal sealed class IntroduceInterfaceSpecification {
        public IntroduceInterfaceSpecification( ITypeSignature interfaceType, bool isProtected, InterfaceOverrideAction overrideAction, InterfaceOverrideAction ancestorOverrideAction, bool generateImplementationAccessor ) {
            this.InterfaceType = interfaceType;
            this.IsProtected = isProtected;
            this.OverrideAction = overrideAction;
            this.AncestorOverrideAction = ancestorOverrideAction;
            this.GenerateImplementationAccessor = generateImplementationAccessor;

            // A protected interface is exposed through IProtectedInterface of the interface type.
            if ( isProtected ) {
                // The generic definition is fetched through the module's cache, with FindType in
                // the lambda that supplies it. The result is closed over interfaceType, so a
                // protected IFoo is exposed as IProtectedInterface<IFoo>.
                this.InterfaceAccessorType = new GenericTypeInstanceTypeSignature( interfaceType.Module.Cache.GetItem<INamedType>( 
                    () => (INamedType) interfaceType.Module.FindType( typeof( IProtectedInterface<> ) ) ), new ITypeSignature[] { interfaceType } );
            } else {
                if ( generateImplementationAccessor ) {
                    this.InterfaceAccessorType = new GenericTypeInstanceTypeSignature( interfaceType.Module.Cache.GetItem<INamedType>( 
                        () => (INamedType) interfaceType.Module.FindType( typeof( IComposed<> ) ) ), new ITypeSignature[] { interfaceType } );
                }
            }
            // Computed once here from interfaceType, so later changes elsewhere do not update it.
            this.InheritedInterfaces = InterfaceHelper.GetAllImplementedInterfaces( interfaceType );
        }

        public ITypeSignature InterfaceType { get; private set; }
        public bool IsProtected { get; private set; }
        /// <summary>
        /// The only property left writable after construction, so callers can mark the introduction
        /// as skipped later.
        /// </summary>
        public bool IsIgnored { get; set; }
        public ITypeSignature InterfaceAccessorType { get; private set; }
        public InterfaceOverrideAction OverrideAction { get; private set; }
        public InterfaceOverrideAction AncestorOverrideAction { get; private set; }
        public bool GenerateImplementationAccessor { get; private set; }

        /// <summary>
        /// With IsProtected false the interface type itself is returned, even when an IComposed
        /// accessor was built.
        /// </summary>
        public ITypeSignature ExposedInterfaceType {
            get {
                if ( this.IsProtected ) return this.InterfaceAccessorType;
                return this.InterfaceType;
            }
        }


        public Set<ITypeSignature> InheritedInterfaces { get; private set; }
    }
}

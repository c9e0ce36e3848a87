/*
 * Describes one interface introduced into a target type: the interface signature, whether it is
 * protected, the override actions for the target and its ancestors, and whether an accessor is
 * generated. The constructor derives two values. The first is an accessor type, which is a generic
 * instance closed over the interface. The second is the set of interfaces the interface itself
 * implements. After construction only RequiresAccessor can change, because every other field is
 * readonly or set just once in the constructor.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;

internal sealed class InterfaceIntroduction
{
    private readonly ITypeSignature interfaceType;
    private readonly bool protected_;
    /// <summary>
    /// The only mutable state. It stays false until a caller sets RequiresAccessor.
    /// </summary>
    private bool requiresAccessor;
    private ITypeSignature accessorType;
    private readonly InterfaceOverrideAction overrideAction;
    private readonly InterfaceOverrideAction ancestorOverrideAction;
    private readonly bool generateImplementationAccessor;
    /// <summary>
    /// Assigned from interfaceType on both constructor paths, so it is never left null by
    /// construction.
    /// </summary>
    private readonly Set<ITypeSignature> ancestorImplementedInterfaces;


    public InterfaceIntroduction( ITypeSignature interfaceType, bool isProtected, InterfaceOverrideAction overrideAction,
                                  InterfaceOverrideAction ancestorOverrideAction, bool generateImplementationAccessor )
    {
        this.interfaceType = interfaceType;
        this.protected_ = isProtected;
        this.overrideAction = overrideAction;
        this.ancestorOverrideAction = ancestorOverrideAction;
        this.generateImplementationAccessor = generateImplementationAccessor;

        if (isProtected)
        {
            // Protected takes priority over generateImplementationAccessor. The early return skips
            // the IComposed branch, so with both flags true the accessor is
            // IProtectedInterface<I>. The open generic definition is fetched through the module
            // cache, with a delegate that finds it in the module.
            this.accessorType =
                new GenericTypeInstanceTypeSignature(
                    ((IModuleElement) interfaceType).Module.Cache.GetItem<INamedType>( delegate { return (INamedType) ((IModuleElement) interfaceType).Module.FindType( typeof(IProtectedInterface<>) ); } ),
                    new ITypeSignature[] { interfaceType } );
            this.ancestorImplementedInterfaces = InterfaceHelper.GetAllImplementedInterfaces( interfaceType );
            return;
        }
        else if (generateImplementationAccessor)
        {
            this.accessorType =
                new GenericTypeInstanceTypeSignature(
                    ((IModuleElement) interfaceType).Module.Cache.GetItem<INamedType>( delegate { return (INamedType) ((IModuleElement) interfaceType).Module.FindType( typeof ( IComposed<> ) ); } ),
                    new ITypeSignature[] { interfaceType } );
        }
        this.ancestorImplementedInterfaces = InterfaceHelper.GetAllImplementedInterfaces( interfaceType );   
    
    }


    public ITypeSignature InterfaceType
    {
        get { return this.interfaceType; }
    }


    /// <summary>
    /// Gets a value indicating whether the inferface is introduced as protected.
    /// </summary>
    public bool IsProtected
    {
        get { return this.protected_; }
    }


    public bool RequiresAccessor
    {
        get { return this.requiresAccessor; }
        set { this.requiresAccessor = value; }
    }


    public ITypeSignature GenericInterfaceType
    {
        get { return this.accessorType; }
    }


    public InterfaceOverrideAction OverrideAction
    {
        get { return this.overrideAction; }
    }


    public InterfaceOverrideAction AncestorOverrideAction
    {
        get { return this.ancestorOverrideAction; }
    }


    public bool GenerateImplementationAccessor
    {
        get { return this.generateImplementationAccessor; }
    }


    /// <summary>
    /// Returns the accessor type only for protected introductions. A non-protected introduction
    /// returns the plain interface, even when it has an IComposed accessor.
    /// </summary>
    public ITypeSignature GetEffectiveInterfaceType()
    {
        if (!this.IsProtected)
            return this.InterfaceType;
        else
            return this.GenericInterfaceType;
    }


    public Set<ITypeSignature> AllImplementedInterfaces
    {
        get { return this.ancestorImplementedInterfaces; }
    }
}

/*
 * Holds, for one interface, the override action for the target type and the one for its ancestors,
 * plus the interfaces it implements; everything except IsOverrideRequired is fixed by the
 * constructor.
 */
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;

internal sealed class InterfaceOverrideDescriptor {
    private ITypeSignature interfaceType_;
    private bool isOverrideRequired_;
    private InterfaceOverrideAction overrideAction_;
    private InterfaceOverrideAction ancestorOverrideAction_;
    private Set<ITypeSignature> implementedInterfaces_;
    public InterfaceOverrideDescriptor(ITypeSignature interfaceType, InterfaceOverrideAction overrideAction,
        InterfaceOverrideAction ancestorOverrideAction) {
        InterfaceType = interfaceType;
        OverrideAction = overrideAction;
        AncestorOverrideAction = ancestorOverrideAction;
        // The implemented-interface set is computed once here and is never recomputed, since its
        // setter is private and only the constructor calls it.
        ImplementedInterfaces = InterfaceHelper.GetAllImplementedInterfaces(interfaceType);
    }

    public ITypeSignature InterfaceType {
        get => interfaceType_;
        private set => interfaceType_ = value;
    }

    /// <summary>
    /// This is the only publicly settable state; it starts false until a caller sets it.
    /// </summary>
    public bool IsOverrideRequired {
        get => isOverrideRequired_;
        set => isOverrideRequired_ = value;
    }

    public InterfaceOverrideAction OverrideAction {
        get => overrideAction_;
        private set => overrideAction_ = value;
    }

    public InterfaceOverrideAction AncestorOverrideAction {
        get => ancestorOverrideAction_;
        private set => ancestorOverrideAction_ = value;
    }

    /// <summary>
    /// This returns InterfaceType unchanged and does no resolution of its own.
    /// </summary>
    public ITypeSignature ResolveInterfaceType => InterfaceType;

    public Set<ITypeSignature> ImplementedInterfaces {
        get => implementedInterfaces_;
        private set => implementedInterfaces_ = value;
    }
}

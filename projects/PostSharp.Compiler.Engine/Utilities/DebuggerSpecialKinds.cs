namespace PostSharp.Sdk.Utilities
{
    // The kinds of names that 100's DebuggerSpecialNames builds (declared in no part). A declaration kind is the
    // character that C# compilers put after the closing angle bracket of a generated name ("<Name>k__BackingField");
    // 016's DebuggerSpecialNames maps the same kinds to these characters, 100's casts the kind to the character.

    /// <summary>
    /// Kind of a compiler-generated declaration, as the character of its special name.
    /// </summary>
    public enum DebuggerSpecialDeclarationKind
    {
        IteratorState = '1',
        CurrentIteratorValue = '2',
        IteratorParameter = '3',
        HoistedThis = '4',
        HoistedLocal = '5',
        HoistedLocalOuterScope = '6',
        HoistedWrapperValue = '7',
        ClosureClassInstance = '8',
        CachedDelegateInstance = '9',
        IteratorInstance = 'a',
        AnonymousMethod = 'b',
        AnonymousMethodClosureClass = 'c',
        IteratorClass = 'd',
        FixedBufferStruct = 'e',
        AnonymousType = 'f',
        InitializerLocal = 'g',
        QueryExpressionTemporary = 'h',
        AnonymousTypeField = 'i',
        AnonymousTypeTypeParameter = 'j',
        AutomaticPropertyBackingField = 'k',
        IteratorThreadId = 'l',
        IteratorFinally = 'm',
        FabricatedMethod = 'n',
        DynamicContainerClass = 'o',
        DynamicCallSite = 'p',
        DynamicDelegate = 'q',
        ComRefCallLocal = 'r',
        LockTakenLocal = 's',
        Other = 'z',

        // The names of the newer compilers for the same kinds.
        LambdaCacheField = CachedDelegateInstance,
        LambdaMethod = AnonymousMethod,
        StateMachineType = IteratorClass
    }

    /// <summary>
    /// Kind of a compiler-generated local variable, the number in its special name (<c>CS$0$0000</c>).
    /// </summary>
    public enum DebuggerSpecialVariableKind
    {
        ShortLived = 0,
        ReturnValue = 1,

        // The names of the logging plug-in (116) for the short-lived variables of woven code.
        Default = ShortLived,
        CodeWeaver = ShortLived
    }
}

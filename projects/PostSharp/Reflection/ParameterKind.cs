namespace PostSharp.Reflection
{
    /// <summary>
    /// How a value is passed to or from a method (the newer name of <see cref="ParameterDirection"/>).
    /// </summary>
    public enum ParameterKind
    {
        Value,
        ByRefIn,
        ByRefOut,
        ByRefInOut,
        ReturnValue,
        ReturnRef,

        // Other names of the same kinds, used by the weaver's compiler adapters and transformations.
        RegularParameter = Value,
        RefParameter = ByRefInOut,
        Ref = ByRefInOut,
        ByRef = ByRefInOut,
        In = ByRefIn,
        OutParameter = ByRefOut,
        RegularReturnValue = ReturnValue,
        Return = ReturnValue,
        RefReturnValue = ReturnRef,
        ByRefReturn = ReturnRef
    }
}

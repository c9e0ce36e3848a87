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
        ReturnRef
    }
}

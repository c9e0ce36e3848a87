namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Kind of a <see cref="GenericParameter"/>, i.e. generic parameter
    /// of a type or generic parameter of a method.
    /// </summary>
    public enum GenericParameterKind
    {
        /// <summary>
        /// The declaring element of the generic parameter is a type.
        /// </summary>
        Type,

        /// <summary>
        /// The declaring element of the generic parameter is a method.
        /// </summary>
        Method
    }
}

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Kind of a <see cref="IMember"/>.
    /// </summary>
    public enum MemberKind
    {
        /// <summary>
        /// A <see cref="TypeDefDeclaration"/>.
        /// </summary>
        Type,

        /// <summary>
        /// A <see cref="FieldDeclaration"/>.
        /// </summary>
        Field,

        /// <summary>
        /// A <see cref="PropertyDeclaration"/>.
        /// </summary>
        Property,
        
        /// <summary>
        /// A <see cref="MethodDeclaration"/>.
        /// </summary>
        Method,
        
        /// <summary>
        /// An <see cref="EventDeclaration"/>.
        /// </summary>
        Event,

        /// <summary>
        /// A <see cref="ParameterDeclaration"/> than has <see cref="ParameterDefAttributes.Return"/>.
        /// </summary>
        Parameter
    }
}

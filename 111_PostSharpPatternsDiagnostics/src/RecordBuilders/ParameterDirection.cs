namespace PostSharp.Patterns.Diagnostics.RecordBuilders
{
    /// <summary>
    /// Indicates the direction of a method or event handler parameter.
    /// </summary>
    /// <seealso cref="MethodIdentity"/>
    public enum ParameterDirection
    {
        /// <summary>
        /// Normal input parameter.
        /// </summary>
        In,

        /// <summary>
        /// Output parameter, as in <c>public void Foo(out int a)</c>. 
        /// </summary>
        Out,

        /// <summary>
        /// Input/output parameter (does not generate warnings about uninitialized variable), as in <c>public void Foo(ref int a)</c>.
        /// </summary>
        Ref
    }

}

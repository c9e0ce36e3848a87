#pragma warning disable SA1201
#pragma warning disable SA1602
#pragma warning disable 1591 

namespace PostSharp.Patterns.Diagnostics
{
    #region Usings
    #endregion

    /// <summary>
    /// Parameter direction in <see cref="LogAttribute"/> contract.
    /// </summary>
    public enum ParameterDirection
    {
        In,
        Out,
        Ref
    }
}

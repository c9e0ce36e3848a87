namespace PostSharp.VisualStudio.Model.Code
{
    /// <summary>
    /// The role of an accessor method in its property or event (from its name prefix: <c>get_</c>, <c>set_</c>,
    /// <c>add_</c>, <c>remove_</c>, <c>raise_</c>).
    /// </summary>
    public enum AccessorSemantic
    {
        Get,
        Set,
        Add,
        Remove,
        Raise
    }
}

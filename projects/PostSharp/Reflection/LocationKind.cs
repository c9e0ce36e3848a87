namespace PostSharp.Reflection
{
    /// <summary>
    /// Kind of a <see cref="LocationInfo"/>.
    /// </summary>
    public enum LocationKind
    {
        Field,
        Property,
        Parameter,
        ReturnValue
    }
}

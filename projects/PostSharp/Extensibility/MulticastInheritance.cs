namespace PostSharp.Extensibility
{
    /// <summary>
    /// How a <see cref="MulticastAttribute"/> is inherited by derived types and overriding members.
    /// </summary>
    public enum MulticastInheritance
    {
        None,
        Strict,
        Multicast
    }
}

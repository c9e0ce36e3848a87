namespace PostSharp.Extensibility
{
    /// <summary>
    /// Gives the format string of a message by its identifier (for instance <c>LA0001</c>), or <c>null</c> when it
    /// has none.
    /// </summary>
    public interface IMessageDispenser
    {
        string GetMessage( string key );
    }
}

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Gives the text of a message by its identifier, or <c>null</c> when it doesn't know it.
    /// </summary>
    public interface IMessageDispenser
    {
        string GetMessage( string key );
    }
}

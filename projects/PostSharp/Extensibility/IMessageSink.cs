namespace PostSharp.Extensibility
{
    /// <summary>
    /// Receives messages.
    /// </summary>
    public interface IMessageSink
    {
        void Write( Message message );
    }
}

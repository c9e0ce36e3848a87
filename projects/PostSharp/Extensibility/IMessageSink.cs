namespace PostSharp.Extensibility
{
    /// <summary>
    /// Receives the messages written by message sources.
    /// </summary>
    public interface IMessageSink
    {
        void Write( Message message );
    }
}

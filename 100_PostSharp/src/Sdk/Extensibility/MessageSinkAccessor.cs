using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Exposes the <i>awareness</i> of PostSharp core to the presentation layer. The presentation layer can expose a single
    /// instance of this class to PostSharp. Thus, PostSharp gets the control over the presentation layer, by exposing
    /// it to any extension.
    /// </summary>
    /// <remarks>
    /// The <i>awareness</i> of PostSharp core is exposed to the presentation layer through the
    /// <see cref="IMessageSink"/> interface. Awareness is received by the presentation layer through this
    /// <see cref="MessageSinkAccessor"/> class.
    /// </remarks>
    public sealed class MessageSinkAccessor : RemotingAccessor<IMessageSink>, IMessageSink
    {
        /// <summary>
        /// Initializes a new <see cref="MessageSinkAccessor"/>.
        /// </summary>
        /// <param name="remoteSink">Reference to the remote <c>MessageSink</c>.</param>
        /// <param name="ownRemoteSink"><c>true</c> if the new <c>RemotingAccessor</c> instance is the unique owner of the remote object.</param>
        public MessageSinkAccessor( IMessageSink remoteSink, bool ownRemoteSink ) : base( remoteSink, ownRemoteSink ) { }
        
        /// <summary>
        /// Writes a message to the output stream.
        /// </summary>
        /// <param name="message">Message to be written.</param>
        public void Write( Message message ) => this.Value.Write( message );
    }
}

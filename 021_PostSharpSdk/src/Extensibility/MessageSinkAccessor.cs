/*
 * Wraps an IMessageSink in the remoting accessor base and is itself a sink, forwarding each
 * written message through the base's Value, which throws ObjectDisposedException once the accessor
 * has been disposed.
 */
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    public sealed class MessageSinkAccessor : RemotingAccessor<IMessageSink>, IMessageSink
    {
        public MessageSinkAccessor( IMessageSink remoteSink, bool ownRemoteSink )
            :
            base( remoteSink, ownRemoteSink )
        {
        }


        public void Write( Message message )
        {
            this.Value.Write( message );
        }
    }
}

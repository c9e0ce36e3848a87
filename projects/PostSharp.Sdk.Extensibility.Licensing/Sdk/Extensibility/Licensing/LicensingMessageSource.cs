using System.Diagnostics;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Source of the licensing messages (PS0132, PS0146, PS00148, PS0149, PS0301, PS0302), and a sink that passes the
    /// messages given to it to the current message sink.
    /// </summary>
    public sealed class LicensingMessageSource : MessageSource, IMessageSink
    {
        public static readonly LicensingMessageSource Instance = new LicensingMessageSource();

        private LicensingMessageSource() : base( "PostSharp.Licensing", new Dispenser() )
        {
        }

        void IMessageSink.Write( Message message )
        {
            IMessageSink sink = MessageSink;

            if ( sink != null )
            {
                sink.Write( message );
            }
            else
            {
                Trace.WriteLine( message.ToString() );
            }
        }

        // The texts of the other messages stand in a resource that no part holds; without a text, a message reads as
        // its identifier and arguments. PS0302 (no part gives the identifier of this message) is the licence check of
        // the weaver.
        private sealed class Dispenser : IMessageDispenser
        {
            public string GetMessage( string key )
                => key == "PS0302" ? "{0} requires a licence for {1}, and no licence grants it." : null;
        }
    }
}

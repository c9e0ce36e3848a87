using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Source of the licensing messages (PS0132, PS0146, PS00148, PS0149).
    /// </summary>
    internal static class LicensingMessageSource
    {
        public static readonly MessageSource Instance = new MessageSource( "PostSharp.Licensing", new Dispenser() );

        // The texts of these messages stand in a resource that no part holds; without a text, a message reads as
        // its identifier and arguments.
        private sealed class Dispenser : IMessageDispenser
        {
            public string GetMessage( string key ) => null;
        }
    }
}

using PostSharp.Extensibility;

namespace PostSharp
{
    /// <summary>
    /// Source of the engine's own messages (PS…). Their texts stand in a resource that no part holds; without a text,
    /// a message reads as its identifier and arguments.
    /// </summary>
    internal static class CoreMessageSource
    {
        public static readonly MessageSource Instance = new MessageSource( "PostSharp.Compiler.Engine", new Dispenser() );

        private sealed class Dispenser : IMessageDispenser
        {
            public string GetMessage( string key ) => null;
        }
    }
}

using PostSharp.Extensibility;

namespace PostSharp
{
    /// <summary>
    /// Source of the engine's own messages (identifiers <c>PS</c> and a number). Their texts are not in this build:
    /// such a message says its identifier and arguments.
    /// </summary>
    internal sealed class CoreMessageSource : MessageSource
    {
        public static readonly CoreMessageSource Instance = new CoreMessageSource();

        private CoreMessageSource() : base( "PostSharp.Core", new NoTextDispenser() )
        {
        }

        private sealed class NoTextDispenser : IMessageDispenser
        {
            public string GetMessage( string key ) => null;
        }
    }
}

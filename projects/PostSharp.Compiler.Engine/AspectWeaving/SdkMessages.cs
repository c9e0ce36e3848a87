using PostSharp.Extensibility;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// The message source through which the older weaving files (016) write the aspect weaver's messages
    /// (identifiers <c>LA</c> and a number): the aspect weaver's own source.
    /// </summary>
    internal static class SdkMessages
    {
        public static MessageSource Messages => AspectWeaverMessageSource.Instance;
    }
}

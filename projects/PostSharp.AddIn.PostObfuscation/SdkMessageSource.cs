using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// The message source of an engine plug-in (016's <c>SdkMessageSource</c>, whose overloads for weaving symbols this
    /// engine lacks): the runtime's <see cref="MessageSource"/> writes its messages with a declaration as location.
    /// </summary>
    public class SdkMessageSource : MessageSource
    {
        public SdkMessageSource( string source, IMessageDispenser messageDispenser )
            : base( source, messageDispenser )
        {
        }
    }
}

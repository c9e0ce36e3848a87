/*
 * Holds one shared trace category named "Licensing", created when the class is first initialized.
 */
namespace PostSharp.Sdk.Extensibility.Licensing
{
    class LicensingTrace
    {
        internal readonly static PostSharp.Extensibility.PostSharpTrace Licensing
            = new PostSharp.Extensibility.PostSharpTrace("Licensing");
    }
}

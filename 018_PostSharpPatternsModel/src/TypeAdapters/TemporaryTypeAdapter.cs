/*
 * Placeholder adapter, unsealed and with base defaults, returned while its type is still being
 * analyzed on the same thread.
 */
namespace PostSharp.Patterns.Model.TypeAdapters
{
    internal sealed class TemporaryTypeAdapter : TypeAdapter
    {
        public static readonly TemporaryTypeAdapter Instance = new TemporaryTypeAdapter();

        public TemporaryTypeAdapter() : base( false )
        {
        }
    }
}

using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Model.TypeAdapters
{
    /// <summary>
    /// A temporary type adapter that is used only while another type adapter is
    /// being researched. This type makes it possible to detect circular dependencies
    /// during the research of a <see cref="TypeAdapter"/>.
    /// </summary>
    internal sealed class TemporaryTypeAdapter : TypeAdapter
    {
        public static readonly TemporaryTypeAdapter Instance = new TemporaryTypeAdapter();

        public TemporaryTypeAdapter()
            : base( false )
        {
        }
    }
}

using System.Text;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Represents an element that can write its reflection name.
    /// </summary>
    public interface IWriteReflectionName
    {
        void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options );

        /// <summary>
        /// Like the overload above, but names are written through the given NameMapper.
        /// </summary>
        void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper );
    }
}

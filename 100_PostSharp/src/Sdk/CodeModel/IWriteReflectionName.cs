/*
 * Appends a reflection-style name to a StringBuilder; the second overload also takes a NameMapper.
 */
using System.Text;

namespace PostSharp.Sdk.CodeModel
{
    public interface IWriteReflectionName
    {
        void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options );

        void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper );
    }
}

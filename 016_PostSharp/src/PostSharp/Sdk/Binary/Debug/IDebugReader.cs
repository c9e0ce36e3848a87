/*
 * Reads debug symbols for a module: GetMethod returns the symbols of a method identified by its
 * metadata token, and UserEntryPoint gives the entry method's token.
 */
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Debug
{
    [Obfuscation(Exclude = true)]
    internal interface IDebugReader
    {
        [Obfuscation(Exclude = true)]
        IDebugMethod GetMethod( MetadataToken method );

        [Obfuscation(Exclude = true)]
        MetadataToken UserEntryPoint { get; }
    }
}

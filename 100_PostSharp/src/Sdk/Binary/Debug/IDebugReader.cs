/*
 * Reads debugging symbols: per-method debug data looked up by metadata token, the set of source
 * documents, and a writer bound to a module writer and output file name.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using System.Collections.Generic;

namespace PostSharp.Sdk.Binary.Debug
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IDebugReader
    {
        [System.Reflection.Obfuscation( Exclude = true )]
        IDebugMethod GetMethod( MetadataToken method );

        [System.Reflection.Obfuscation( Exclude = true )]
        IReadOnlyCollection<ISourceDocument> Documents { get; }

        IDebugWriter CreateWriter( ModuleWriter moduleWriter, string fileName );
    }
}

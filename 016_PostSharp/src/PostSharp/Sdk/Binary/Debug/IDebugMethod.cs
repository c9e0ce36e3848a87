/*
 * Exposes the debug symbols read for one method: its sequence points, a tree of variable scopes
 * rooted at RootScope, iterator data and the namespace references in effect.
 */
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.Binary.Debug
{
    [Obfuscation(Exclude=true)]
    internal interface IDebugMethod
    {
        /// <summary>
        /// Returns six parallel arrays, one entry per sequence point, so the entry at a given index
        /// in each array describes the same point.
        /// </summary>
        [Obfuscation(Exclude=true)]
        void GetSequencePoints( 
            out int[] ilOffsets,
            out int[] startLines,
            out int[] startColumns,
            out int[] endLines,
            out int[] endColumns,
            out ISourceDocument[] documents );

        [Obfuscation(Exclude=true)]
        IDebugScope RootScope { get; }

        [Obfuscation(Exclude=true)]
        string IteratorClassName { get; }
        
        [Obfuscation(Exclude=true)]
        IList<IDebugScope> IteratorScopes { get; }

        [Obfuscation(Exclude=true)]
        NamespaceReferenceSymbolCollection GetNamespaceReferences();
    }
}

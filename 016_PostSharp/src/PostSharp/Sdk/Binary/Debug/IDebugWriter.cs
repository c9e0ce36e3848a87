/*
 * Writes debug symbols for a module. Each method's data is bracketed by OpenMethod and
 * CloseMethod. Between them the caller defines sequence points and opens and closes scopes at IL
 * offsets, and DefineLocalVariable relies on its scope already being open. Close finishes writing,
 * and GetDebugInfoDataSize and GetDebugInfo then expose the resulting debug data.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.Binary.Debug
{
    [Obfuscation(Exclude=true)]
    internal interface IDebugWriter : IDisposable
    {
        [Obfuscation(Exclude=true)]
        void SetUserEntryPoint(MetadataToken method);

        [Obfuscation(Exclude=true)]
        void OpenMethod( MethodDefDeclaration method );

        [Obfuscation(Exclude=true)]
        void CloseMethod();

        [Obfuscation(Exclude=true)]
        void DefineSequencePoints( List<KeyValuePair<int,SymbolSequencePoint>> sequencePoints );

        /// <summary>
        /// Scopes nest: each OpenScope is matched by a CloseScope, and an inner scope closes before
        /// its outer one.
        /// </summary>
        [Obfuscation(Exclude=true)]
        void OpenScope( int ilOffset );

        [Obfuscation(Exclude=true)]
        void CloseScope( int ilOffset );

        /// <summary>
        /// Assume that the scope containing this instruction has already been opened.
        /// </summary>
        /// <param name="name">Name of the variable.</param>
        /// <param name="isCompilerGenerated">Whether the variable is compiler-generated.</param>
        /// <param name="typeToken">Token of the variable type.</param>
        /// <param name="position">Position of the variable.</param>
        [Obfuscation(Exclude=true)]
        void DefineLocalVariable( string name, bool isCompilerGenerated, MetadataToken typeToken, int position);

        [Obfuscation(Exclude=true)]
        void DefineNamespaceReferences( NamespaceReferenceSymbolCollection references );
        
        [Obfuscation(Exclude=true)]
        void DefineNamespaceReferencesForwardToken( MetadataToken referenceTarget);


        [Obfuscation(Exclude=true)]
        void Close();

        /// <summary>
        /// Takes raw pointers, so implementers and callers must be compiled with unsafe code
        /// enabled.
        /// </summary>
        [Obfuscation(Exclude=true)]
        unsafe void GetDebugInfo( NativeBuffer2* data, uint size, out uint dataSize, byte* dataBuffer);

        [Obfuscation(Exclude=true)]
        int GetDebugInfoDataSize();

        [Obfuscation(Exclude=true)]
        void DefineIteratorField( int iteratorScopeOrdinal, int staticConstructorMethodOrdinal, int staticConstructorFieldOrdinal);
    }
}

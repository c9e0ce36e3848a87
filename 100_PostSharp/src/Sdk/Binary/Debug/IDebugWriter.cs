/*
 * Writes debug symbols for a module. Method-level calls come in pairs, OpenMethod with CloseMethod
 * and OpenScope with CloseScope. Scopes are passed as their variable and constant members together
 * with an offset. Prepare and WriteToFile produce the output, and because the writer is disposable
 * it must be disposed when done.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Binary.Debug
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IDebugWriter : IDisposable
    {
        [System.Reflection.Obfuscation( Exclude = true )]
        void OpenMethod( MethodDefDeclaration method, int[] localVariableIndexMapping );

        [System.Reflection.Obfuscation( Exclude = true )]
        void CloseMethod();

        [System.Reflection.Obfuscation( Exclude = true )]
        void SetAsyncSteppingInfo( int catchHandlerOffset, IReadOnlyList<int> yieldOffsets, IReadOnlyList<int> resumeOffsets );

        /// <summary>
        /// Each sequence point arrives paired with an integer key, in a read-only list.
        /// </summary>
        [System.Reflection.Obfuscation( Exclude = true )]
        void DefineSequencePoints( IReadOnlyList<KeyValuePair<int, SymbolSequencePoint>> sequencePoints );

        [System.Reflection.Obfuscation( Exclude = true )]
        void OpenScope( IDebugLocalScopeMembers scope, int startOffset );

        [System.Reflection.Obfuscation( Exclude = true )]
        void CloseScope( IDebugLocalScopeMembers scope, int endOffset );

        [System.Reflection.Obfuscation( Exclude = true )]
        void Prepare();

        [System.Reflection.Obfuscation( Exclude = true )]
        void WriteToFile();

        [System.Reflection.Obfuscation( Exclude = true )]
        void DefineStateMachineHoistedLocalScope( int field, int startOffset, int endOffset );

        /// <summary>
        /// This is the number of debug directory entries that WriteDebugDirectory can emit, each
        /// addressed by index.
        /// </summary>
        int DebugDirectoryCount { get; }

        /// <summary>
        /// The method is unsafe because it fills a native DebugDirectory through a pointer;
        /// addFixupAction accepts an Action to be run as a fixup.
        /// </summary>
        unsafe void WriteDebugDirectory( int index, DebugDirectory* debugDirectory, BufferWriter writer, Action<Action> addFixupAction );
    }
}

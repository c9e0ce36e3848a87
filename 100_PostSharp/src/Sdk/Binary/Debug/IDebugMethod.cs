using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using System.Collections.Generic;

namespace PostSharp.Sdk.Binary.Debug
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IDebugMethod : ICustomDebuggingInformationOwner
    {
        SymbolSequencePoint[] SequencePoints { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        IDebugLocalScope RootScope { get; }

        /// <summary>
        /// Gets the declaration of the state machine MoveNext method.
        /// </summary>
        [System.Reflection.Obfuscation( Exclude = true )]
        MethodDefDeclaration StateMachineMoveNextMethod { get; }

        /// <summary>
        /// Gets all the scopes defined on the state machine hoisted local variables.
        /// </summary>
        [System.Reflection.Obfuscation( Exclude = true )]
        IReadOnlyList<IDebugStateMachineHoistedLocalScope> StateMachineHoistedLocalScopes { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        MethodDefDeclaration StateMachineKickoffMethod { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        bool TryGetAsyncMethodSteppingInfo( out int catchHandlerOffset, out IReadOnlyList<int> yieldOffsets, out IReadOnlyList<int> resumeOffsets );
    }
}

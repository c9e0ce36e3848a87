/*
 * Debug local scopes form a tree: each scope spans StartOffset to EndOffset, lists its child
 * scopes, and inherits its variable and constant lists.
 */
using System.Collections.Generic;

namespace PostSharp.Sdk.Binary.Debug
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IDebugLocalScope : IDebugLocalScopeMembers
    {
        [System.Reflection.Obfuscation( Exclude = true )]
        IReadOnlyList<IDebugLocalScope> Children { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        int StartOffset { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        int EndOffset { get; }
    }
}

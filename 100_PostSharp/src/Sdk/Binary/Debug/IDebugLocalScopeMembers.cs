/*
 * Holds the variable and constant lists of a debug scope, split out so that the writer's OpenScope
 * and CloseScope can take just these members.
 */
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Debug
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IDebugLocalScopeMembers : ICustomDebuggingInformationOwner
    {
        [System.Reflection.Obfuscation( Exclude = true )]
        IReadOnlyList<IDebugLocalVariable> Variables { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        IReadOnlyList<IDebugLocalConstant> Constants { get; }
    }
}

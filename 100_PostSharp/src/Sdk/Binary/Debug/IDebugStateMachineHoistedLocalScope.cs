/*
 * Describes the offset range of one hoisted-local scope of a state machine, as read from debug
 * information.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary.Debug
{
    [System.Reflection.Obfuscation( Exclude = true )]
    internal interface IDebugStateMachineHoistedLocalScope
    {
        [System.Reflection.Obfuscation( Exclude = true )]
        int StartOffset { get; }

        [System.Reflection.Obfuscation( Exclude = true )]
        int EndOffset { get; }

    }
}

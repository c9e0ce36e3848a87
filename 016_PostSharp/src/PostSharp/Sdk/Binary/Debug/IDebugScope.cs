/*
 * One node of a method's scope tree: its child scopes, the locals it declares, and the start and
 * end IL offsets it covers.
 */
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Sdk.Binary.Debug
{
    [Obfuscation(Exclude=true)]
    internal interface IDebugScope
    {
        [Obfuscation(Exclude=true)]
        IDebugScope[] GetChildren();
        
        [Obfuscation(Exclude=true)]
        IDebugVariable[] GetLocals();

        [Obfuscation(Exclude=true)]
        int StartOffset { get; }
        
        [Obfuscation(Exclude=true)]
        int EndOffset { get; }
    }
}

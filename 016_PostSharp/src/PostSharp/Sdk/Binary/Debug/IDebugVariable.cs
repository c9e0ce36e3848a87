/*
 * Describes one local variable declared in a debug scope: its name, whether the compiler generated
 * it, and its ordinal.
 */
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Sdk.Binary.Debug
{
    [Obfuscation(Exclude=true)]
    internal interface IDebugVariable 
    {
        [Obfuscation(Exclude=true)]
        string Name { get; }
        
        [Obfuscation(Exclude=true)]
        bool IsCompilerGenerated { get; }
        
        [Obfuscation(Exclude=true)]
        int Ordinal { get; }
    }
}

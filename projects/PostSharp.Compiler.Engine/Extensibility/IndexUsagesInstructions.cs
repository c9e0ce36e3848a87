using System;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Kinds of the instructions by which a method uses a declaration (<see cref="MethodUsageInfo.Instructions"/>).
    /// </summary>
    [Flags]
    public enum IndexUsagesInstructions
    {
        None = 0,

        /// <summary>A <c>call</c> instruction.</summary>
        Call = 1,

        /// <summary>A <c>callvirt</c> instruction.</summary>
        Callvirt = 2,

        /// <summary>Any other instruction naming the declaration (<c>newobj</c>, <c>ldftn</c>, field access, <c>ldtoken</c>…).</summary>
        Other = 4
    }
}

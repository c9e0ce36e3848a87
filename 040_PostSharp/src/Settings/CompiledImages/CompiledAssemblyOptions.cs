/*
 * Bit flags for a compiled assembly; Gac | Zap combine to 3.
 */
using System;

namespace PostSharp.Settings.CompiledImages
{
    [Flags]
    enum CompiledAssemblyOptions
    {
        None = 0,
        Gac = 1,
        Zap = 2
    }
}

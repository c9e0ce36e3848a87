/*
 * Declares the .NETCore platform with version 4.5 and FrameworkKind.None.
 */
using System;
using PostSharp.Sdk.Extensibility;

internal sealed class NetCoreTarget : FrameworkTargetBase
{
    public NetCoreTarget() : base(".NETCore", 
        FrameworkKind.None, false, new Version(4, 5), null)
    {
    }
}

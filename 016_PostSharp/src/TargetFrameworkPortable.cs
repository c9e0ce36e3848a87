/*
 * A target framework whose constructor always marks tail calls as unsupported.
 */
using PostSharp.Sdk.Extensibility;
using System;

internal class TargetFrameworkPortable : TargetFramework
{
    internal TargetFrameworkPortable(string moniker, string identifier, Version version, string profile = null)
        : base(moniker, identifier, version, profile)
    {
        this.TailCallUnsupported = true;
    }
}

/*
 * Two assembly binding policies: one that never matches and throws if applied anyway, and one that
 * redirects mscorlib references of version 4.0 or later to version 2.0.5 when the target framework
 * identifier is "WindowsPhone", keeping name, culture and public key token.
 */
using System;
using System.Runtime.Versioning;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;

/// <summary>
/// Matches always returns false, so Apply is reachable only by a caller that ignores Matches.
/// </summary>
internal sealed class DisabledAssemblyBindingPolicy : IAssemblyBindingPolicy
{
    public bool Matches(IAssemblyName name)
    {
        return false;
    }

    public IAssemblyName Apply(IAssemblyName name)
    {
        throw new InvalidOperationException();
    }

    public string OldName
    {
        get { return "A39FB138-D619-43FA-AF10-1DEAEE530362"; }
    }
}

internal sealed class WindowsPhoneMscorlibBindingPolicy : IAssemblyBindingPolicy
{
    private readonly FrameworkName targetFramework;

    public WindowsPhoneMscorlibBindingPolicy(FrameworkName targetFramework)
    {
        this.targetFramework = targetFramework;
    }

    public bool Matches(IAssemblyName name)
    {
        if (this.targetFramework.Identifier == "WindowsPhone" && name.IsMscorlib && name.Version >= new Version(4, 0))
        {
            return true;
        }

        return false;
    }

    public IAssemblyName Apply(IAssemblyName name)
    {
        // Redirect mscorlib to version 2.0.5 on Windows Phone.
        return new StandaloneAssemblyName(name.Name, new Version(2, 0, 5), name.Culture, name.GetPublicKeyToken());
    }

    public string OldName
    {
        get { return "mscorlib"; }
    }
}

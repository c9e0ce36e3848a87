/*
 * Base class for managed .NET platforms: setting a domain also initializes the app-domain assembly
 * resolver with that domain's assembly locator.
 */
#region

using System;
using PostSharp.Hosting;
using PostSharp.Hosting.DotNet;
using PostSharp.Sdk.CodeModel;

#endregion

internal abstract class ManagedPlatformBase : DotNetPlatform
{
    protected ManagedPlatformBase( IntPtr pGetClrIdentityManagerProc )
        : base( pGetClrIdentityManagerProc )
    {
    }

    public override void SetDomain( Domain domain )
    {
        base.SetDomain( domain );
        // Runs after the base call, with the locator of the same domain just passed in.
        AppDomainAssemblyResolver.Initialize( domain.AssemblyLocator );
    }
}

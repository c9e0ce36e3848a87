/*
 * Adds binding-policy evaluation to the assembly cache lookup by calling the CLR's host binding
 * policy manager. The constructor gets the GetCLRIdentityManager export through DotNet40Api and
 * wraps it as a delegate. It then asks that delegate for the IClrHostBindingPolicyManager COM
 * interface and keeps it for the object's lifetime. EvaluateBindingPolicy passes an assembly's
 * full name through that interface and returns either the redirected name or the input unchanged.
 */
using PostSharp.Extensibility;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Utilities;
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace PostSharp.Platform.NetFramework;

internal class ManagedNetFrameworkAssemblyCacheService : NetFrameworkAssemblyCacheService
{
    #region ClrHostBindingPolicyManager imports



    /// <summary>
    /// Declared as IUnknown-based with preserved signatures, so its methods return raw HRESULTs.
    /// Their declaration order must match the native vtable.
    /// </summary>
    [ComImport,
        InterfaceType( ComInterfaceType.InterfaceIsIUnknown ),
        Guid( "4b3545e7-1856-48c9-a8ba-24b21a753c09" ),
        SuppressUnmanagedCodeSecurity]
    private interface IClrHostBindingPolicyManager
    {
        [PreserveSig]
        int ModifyApplicationPolicy(
            [MarshalAs( UnmanagedType.LPWStr )] string sourceAssemblyIdentity,
            [MarshalAs( UnmanagedType.LPWStr )] string targetAssemblyIdentity,
            IntPtr bApplicationPolicy,
            int cbAppPolicySize,
            int policyModifyFlags,
            IntPtr bNewApplicationPolicy,
            ref int cbNewAppPolicySize );

        [PreserveSig]
        int EvaluatePolicy(
            [MarshalAs( UnmanagedType.LPWStr )] string referenceIdentity,
            IntPtr bApplicationPolicy,
            int cbAppPolicySize,
            [MarshalAs( UnmanagedType.LPWStr )] StringBuilder postPolicyReferenceIdentity,
            ref int cchPostPolicyReferenceIdentity,
            out int policiesApplied );
    }




    /// <summary>
    /// The shape given to GetDelegateForFunctionPointer. It must match the native export's
    /// signature for the call to marshal correctly.
    /// </summary>
    private delegate int GetClrIdentityManagerDelegate(
        ref Guid iiid,
        out IntPtr pUnk );

    #endregion

    private readonly IClrHostBindingPolicyManager? clrHostBindingPolicyManager;

    public ManagedNetFrameworkAssemblyCacheService()
    {
        using ( var activity = EnvironmentTrace.Platform?.Activity( nameof( ManagedNetFrameworkAssemblyCacheService ) + ".ctor" ) )
        {
            using ( new PlatformLock() )
            {
                var getClrIdentityManagerProc = DotNet40Api.GetGetClrIdentityManagerProc();

                var getClrIdentityManager =
                    (GetClrIdentityManagerDelegate)
                    Marshal.GetDelegateForFunctionPointer( getClrIdentityManagerProc,
                        typeof(GetClrIdentityManagerDelegate) );

                IntPtr pbUnknown;
                // The same interface id as the Guid attribute on IClrHostBindingPolicyManager,
                // written out as numbers.
                Guid iidClrHostBindingPolicyManager = new Guid( 0x4B3545E7, 0x1856, 0x48C9, 0xA8, 0xBA, 0x24,
                    0xB2, 0x1A, 0x75, 0x3C, 0x09 );

                int result = getClrIdentityManager( ref iidClrHostBindingPolicyManager, out pbUnknown );
                if ( result != HResult.S_OK )
                {
                    HResultHelper.ThrowExceptionForHResult( result );
                }

                this.clrHostBindingPolicyManager =
                    (IClrHostBindingPolicyManager) Marshal.GetObjectForIUnknown( pbUnknown );
            }
        }
    }

    public override IAssemblyName? EvaluateBindingPolicy( IAssemblyName assemblyName )
    {
        // Only runtime-context names are accepted, so the returned name is always in the runtime
        // context as well.
        if ( assemblyName.BindingContext != BindingContext.Runtime )
        {
            throw new ArgumentOutOfRangeException( nameof(assemblyName), "Expected a runtime context." );
        }

        // Allows 0x400 = 1024 characters for the post-policy name. buffer is passed by ref so the
        // native side can report the length it used.
        int buffer = 0x400;
        StringBuilder builder = new StringBuilder( buffer );
        var fullName = assemblyName.GetFullName();

        AssemblyLoadHelper.WriteLine( "Invoking IClrHostBindingPolicyManager::EvaluatePolicy(\"{0}\")", fullName );

        int policiesApplied;

        // IntPtr.Zero with size 0 means no application policy blob is supplied.
        var result = this.clrHostBindingPolicyManager!.EvaluatePolicy(
            fullName,
            IntPtr.Zero,
            0,
            builder,
            ref buffer,
            out policiesApplied );

        if ( result != HResult.S_OK )
        {
            AssemblyLoadHelper.WriteLine( "IClrHostBindingPolicyManager::EvaluatePolicy returns hr=0x{0:x}.", result );
            HResultHelper.ThrowExceptionForHResult( result );
        }
        else
        {
            AssemblyLoadHelper.WriteLine(
                "IClrHostBindingPolicyManager::EvaluatePolicy returns postPolicyName=\"{0}\", policiesApplied=0x{1:x}.",
                (object?) builder, policiesApplied );
        }

        // A policiesApplied value of 0 means no redirection, so the original name object comes
        // back. Otherwise the rewritten name is parsed into a new runtime-context name.
        if ( policiesApplied != 0 )
        {
            return AssemblyNameWrapper.GetWrapper( builder.ToString(), BindingContext.Runtime );
        }
        else
        {
            return assemblyName;
        }
    }
}

/*
 * Locates the CLR runtime that is already loaded in the current Windows process through the
 * mscoree metahost API and caches it as an IClrRuntimeInfo for the strong-name and assembly-cache
 * services. GetClrRuntimeInfo creates the metahost, enumerates the loaded runtimes and keeps the
 * first one. ClrRuntimeInfo calls it only on first access. GetGetClrIdentityManagerProc then asks
 * that runtime for an exported function pointer. Each native step runs inside a PlatformLock, and
 * the locks can nest on one thread because a Win32 mutex can be re-acquired by the thread that
 * owns it.
 */
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Sdk;
using PostSharp.Sdk.Utilities;
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security;
using System.Reflection;

namespace PostSharp.Platform.NetFramework;

[SuppressUnmanagedCodeSecurity]
[Obfuscation( Exclude = true, ApplyToMembers = true )]
internal static class DotNet40Api
{
    [DllImport( "mscoree.dll", EntryPoint = "CLRCreateInstance" )]
    private static extern int CLRCreateInstance(
        ref Guid clsid,
        ref Guid riid,
        out IntPtr ppInterface );

    [DllImport( "kernel32.dll", EntryPoint = "GetCurrentProcess" )]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// Filled by ClrRuntimeInfo. A failed lookup throws before the assignment, so the field stays
    /// null and the next access tries again.
    /// </summary>
    private static IClrRuntimeInfo? clrRuntimeInfo;

    [Obfuscation( Exclude = true )]
    internal static IntPtr GetGetClrIdentityManagerProc()
    {
        using var activity = EnvironmentTrace.Platform?.Activity( nameof( GetGetClrIdentityManagerProc ) );

        using ( new PlatformLock() )
        {
            var clrRuntimeInfo = ClrRuntimeInfo;
            IntPtr getClrIdentityManagerProc;

            // Resolves the named export from the selected runtime.
            // ManagedNetFrameworkAssemblyCacheService turns the pointer into a delegate, so that
            // delegate must match the export's native signature.
            var result = clrRuntimeInfo.GetProcAddress( "GetCLRIdentityManager", out getClrIdentityManagerProc );
            if ( result != HResult.S_OK )
            {
                HResultHelper.ThrowExceptionForHResult( result );
            }

            return getClrIdentityManagerProc;
        }
    }

    private static IClrRuntimeInfo GetClrRuntimeInfo()
    {
        using var activity = EnvironmentTrace.Platform?.Activity( nameof( GetClrRuntimeInfo ) );

        // Fails early on systems other than Windows, where the mscoree and kernel32 imports used
        // below are not available.
        if ( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
        {
            throw new PlatformNotSupportedException();
        }

        using ( new PlatformLock() )
        {
            var CLSID_CLRMetaHost = new Guid( 0x9280188D, 0xE8E, 0x4867, 0xB3, 0xC, 0x7F, 0xA8, 0x38, 0x84, 0xE8, 0xDE );
            var IID_ICLRMetaHost = new Guid( 0xD332DB9E, 0xB9B3, 0x4125, 0x82, 0x07, 0xA1, 0x48, 0x84, 0xF5, 0x32, 0x16 );
            IntPtr pbUnknown;

            var result = CLRCreateInstance( ref CLSID_CLRMetaHost, ref IID_ICLRMetaHost, out pbUnknown );
            if ( result != HResult.S_OK )
            {
                throw new COMException(
                    string.Format( CultureInfo.InvariantCulture, "CLRCreateInstance returned {0:x}.", result ),
                    result );
            }

            var metaHost = (IClrMetaHost) Marshal.GetObjectForIUnknown( pbUnknown );

            // GetCurrentProcess returns a pseudo-handle, so nothing needs to be closed afterwards.
            var currentProcess = GetCurrentProcess();

            IEnumUnknown enumUnknown;

            result = metaHost.EnumerateLoadedRuntimes( currentProcess, out enumUnknown );
            if ( result != HResult.S_OK )
            {
                var ex = new COMException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "EnumerateLoadedRuntimes returned {0:x}.",
                        result ),
                    result );

                // Only ERROR_BAD_LENGTH is marked through IntermittentFailureHelper before it is
                // thrown. Every other code throws the plain COMException.
                if ( result == HResult.ERROR_BAD_LENGTH )
                {
                    throw IntermittentFailureHelper.MarkAsIntermittentFailure( ex );
                }
                else
                {
                    throw ex;
                }
            }

            IntPtr punkrti;
            int fetched;
            // Takes only the first runtime from the enumeration. When several runtimes are loaded,
            // the others are ignored.
            result = enumUnknown.Next( 1, out punkrti, out fetched );

            if ( result != HResult.S_OK )
            {
                throw new COMException(
                    string.Format( CultureInfo.InvariantCulture, "IEnumUnknown.Next returned {0:x}.", result ),
                    result );
            }

            // Guards against an S_OK result that fetched no element. That case is reported as an
            // AssertionFailedException rather than a COM error.
            if ( fetched != 1 )
            {
                throw new AssertionFailedException(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "Unexpected number of .NET Frameworks detected: {0}",
                        fetched ) );
            }

            return (IClrRuntimeInfo) Marshal.GetObjectForIUnknown( punkrti );
        }
    }

    public static IClrRuntimeInfo ClrRuntimeInfo => clrRuntimeInfo ?? ( clrRuntimeInfo = GetClrRuntimeInfo() );
}

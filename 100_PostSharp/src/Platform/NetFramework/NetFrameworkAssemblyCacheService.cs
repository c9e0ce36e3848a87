/*
 * Looks up assemblies in the Global Assembly Cache through the IAssemblyCache COM interface of
 * fusion.dll and returns their file paths. FindAssemblyInCache builds one or more names qualified
 * with a processor architecture and stops at the first hit. Each query passes through
 * RetryFileOperation.Run to QueryAssemblyInfoOnce. That method creates the cache object on first
 * use and calls QueryAssemblyInfo under a PlatformLock. Binding-policy evaluation is left to
 * subclasses.
 */
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Utilities;
using PostSharp.Reflection;
using PostSharp.Sdk;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using PostSharp.Sdk.CodeModel;
using PostSharp.Extensibility.BuildTimeLogging;

namespace PostSharp.Platform.NetFramework;

[Obfuscation( Exclude = true )]
[SuppressUnmanagedCodeSecurity]
internal abstract class NetFrameworkAssemblyCacheService : IAssemblyCacheService
{
    /// <summary>
    /// Method order mirrors the native vtable. The Dummy methods only hold slots so that
    /// QueryAssemblyInfo is the second method. Reordering or removing them would call the wrong
    /// native entry.
    /// </summary>
    [ComImport]
    [InterfaceType( ComInterfaceType.InterfaceIsIUnknown )]
    [Guid( "e707dcde-d1cd-11d2-bab9-00c04f8eceae" )]
    [SuppressUnmanagedCodeSecurity]
    private interface IAssemblyCache
    {
        int Dummy1();

        [PreserveSig]
        int QueryAssemblyInfo(
            int flags,
            [MarshalAs( UnmanagedType.LPWStr )] string? assemblyName,
            ref AssemblyInfo assemblyInfo );

        int Dummy2();

        int Dummy3();

        int Dummy4();
    }

    [DllImport( "fusion.dll" )]
    private static extern int CreateAssemblyCache( out IAssemblyCache ppAsmCache, int reserved );

    /// <summary>
    /// Field order and types define the native layout passed by ref. cchBuf gives the capacity of
    /// the path buffer in characters.
    /// </summary>
    private struct AssemblyInfo
    {
        public int cbAssemblyInfo;
        public int assemblyFlags;
        public long assemblySizeInKB;

        [MarshalAs( UnmanagedType.LPWStr )]
        public string? currentAssemblyPath;

        public int cchBuf;
    }

    /// <summary>
    /// Created lazily under the lock by the first query, then reused for later queries.
    /// </summary>
    private IAssemblyCache? assemblyCache;

    public bool IsAssemblyCacheSupported => true;

    public NetFrameworkAssemblyCacheService()
    {
        if ( !RuntimeInformation.IsOSPlatform( OSPlatform.Windows ) )
        {
            throw new PlatformNotSupportedException();
        }
    }

    public abstract IAssemblyName? EvaluateBindingPolicy( IAssemblyName assemblyName );

    public string? FindAssemblyInCache( IAssemblyName assemblyName )
    {
        // Strips any architecture first so it can be added back explicitly below without appearing
        // twice in the name.
        var fullName = assemblyName.SetProcessorArchitecture( AssemblyProcessorArchitecture.None ).GetFullName();

        // If we have no processor architecture or MSIL, just look if the GAC contains such assembly.
        // Otherwise, query only for the assembly of that processor architecture.
        if ( assemblyName.ProcessorArchitecture is not AssemblyProcessorArchitecture.None and not AssemblyProcessorArchitecture.MSIL )
        {
            return this.QueryAssemblyInfo( $"{fullName}, processorArchitecture={assemblyName.ProcessorArchitecture.ToAssemblyNameString()}" );
        }
        else
        {
            // A 4-byte IntPtr means a 32-bit process, so x86 is queried; otherwise amd64 is.
            // Example: a 64-bit process looking up a name with no architecture queries amd64, then
            // msil, then the bare name, and returns the first path found.
            var defaultAssembly = IntPtr.Size == 4 ? "x86" : "amd64";

            // By default we have no processor architecture. Search in the Framework assemblies of the current architecture.
            // Return it if it exists. Otherwise, check for the MSIL assembly.
            var result = this.QueryAssemblyInfo( $"{fullName}, processorArchitecture={defaultAssembly}" );

            if ( result != null )
            {
                return result;
            }

            result = this.QueryAssemblyInfo( $"{fullName}, processorArchitecture=msil" );

            if ( result != null )
            {
                return result;
            }

            // Finally, do the unqualified query.
            return this.QueryAssemblyInfo( fullName );
        }
    }

    /// <summary>
    /// Passes the string through unchanged, with no architecture handling.
    /// </summary>
    public string? FindAssemblyInCache( string assemblyName )
    {
        return this.QueryAssemblyInfo( assemblyName );
    }

    private string? QueryAssemblyInfo( string assemblyName )
    {
        return RetryFileOperation.Run(
            assemblyName,
            () => this.QueryAssemblyInfoOnce( assemblyName ),
            FileAccess.Read );
    }

    private string? QueryAssemblyInfoOnce( string assemblyName )
    {
        AssemblyInfo assemblyInfo = new AssemblyInfo();

        // 512 NUL characters give the native side a writable buffer of the size announced in
        // cchBuf.
        assemblyInfo.cchBuf = 512;
        assemblyInfo.currentAssemblyPath = new string( '\0', assemblyInfo.cchBuf );

        using ( new PlatformLock() )
        {
            if ( this.assemblyCache == null )
            {
                int result = CreateAssemblyCache( out this.assemblyCache, 0 );
                if ( result != HResult.S_OK )
                {
                    HResultHelper.ThrowExceptionForHResult( result );
                }
            }

            int hresult = this.assemblyCache!.QueryAssemblyInfo(
                1,
                assemblyName,
                ref assemblyInfo );

            if ( hresult != HResult.S_OK )
            {
                // File-not-found is the normal miss and yields null, which lets
                // FindAssemblyInCache try its next name. Any other failure is traced and thrown.
                if ( hresult == HResult.ERROR_FILE_NOT_FOUND )
                {
                    AssemblyLoadHelper.WriteLine( "Looking in GAC for {0}: not found.", assemblyName );
                    return null;
                }
                else
                {
                    AssemblyLoadHelper.WriteLine( "Looking in GAC for {0}: error 0x{1:X8}.", assemblyName, (object) hresult );
                    HResultHelper.ThrowExceptionForHResult( hresult );
                }
            }
        }

        AssemblyLoadHelper.WriteLine( "Looking in GAC for {0}: found in {1}.", assemblyName, assemblyInfo.currentAssemblyPath );

        return assemblyInfo.currentAssemblyPath;
    }
}

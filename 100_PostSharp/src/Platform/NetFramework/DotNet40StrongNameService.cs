/*
 * Builds the strong-name service for .NET Framework 4. It asks the cached CLR runtime
 * (DotNet40Api.ClrRuntimeInfo) for an IClrStrongName COM object and hands it to the
 * DotNetStrongNameService base class, which does all key and signing work.
 */
using PostSharp.Extensibility.BuildTimeLogging;
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PostSharp.Platform.NetFramework;

[Obfuscation( Exclude = true )]
internal class DotNet40StrongNameService : DotNetStrongNameService
{
    public DotNet40StrongNameService() : base( GetClrStrongName() )
    {
        // nothing to do here.
    }

    private static IClrStrongName GetClrStrongName()
    {
        using var activity = EnvironmentTrace.StrongName?.Activity( nameof( DotNet40StrongNameService ) + "." + nameof( GetClrStrongName ) );

        using ( new PlatformLock() )
        {
            var clsidCorpub = new Guid( 0xB79B0ACD, 0xF5CD, 0x409B, 0xB5, 0xA5, 0xA1, 0x62, 0x44, 0x61, 0x0B, 0x92 );
            // The requested interface id is read from the Guid attribute on IClrStrongName, so
            // this query stays in step with that declaration.
            var clsidMscoree = typeof(IClrStrongName).GUID;

            IntPtr pbUnknown;
            var result = DotNet40Api.ClrRuntimeInfo.GetInterface( ref clsidCorpub, ref clsidMscoree, out pbUnknown );

            if ( result != HResult.S_OK )
            {
                HResultHelper.ThrowExceptionForHResult( result );
            }

            EnvironmentTrace.StrongName?.WriteLine( "GetInterface({0}) returned {1:x}.", clsidCorpub, pbUnknown );

            var clrStrongName = (IClrStrongName) Marshal.GetObjectForIUnknown( pbUnknown );

            EnvironmentTrace.StrongName?.WriteLine( "Returning {0}.", clrStrongName );
            return clrStrongName;
        }
    }
}

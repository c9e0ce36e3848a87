/*
 * Adds the ISymUnmanagedReader4 and ISymUnmanagedSourceServerModule calls to the reader wrapper,
 * measuring each under the "WindowsPdb.COM" source before forwarding.
 * BenchmarkingSymUnmanagedReader3.Wrap creates it when the native reader implements
 * ISymUnmanagedReader4. The returned byte pointers come straight from the inner reader.
 */
using Microsoft.DiaSymReader;
using PostSharp.CoreBenchmark;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IStream = System.Runtime.InteropServices.ComTypes.IStream; // WindowsBase also has an IStream type

namespace PostSharp.Platform.WindowsPdb;

internal sealed class BenchmarkingSymUnmanagedReader4 : BenchmarkingSymUnmanagedReader3, ISymUnmanagedReader4, ISymUnmanagedSourceServerModule
{
    private const string Source = "WindowsPdb.COM";

    public BenchmarkingSymUnmanagedReader4( ISymUnmanagedReader4 inner ) : base( inner ) { }

    /// <summary>
    /// Cannot fail, since the only constructor takes an ISymUnmanagedReader4.
    /// </summary>
    private ISymUnmanagedReader4 Inner4 => (ISymUnmanagedReader4) this._inner;

    public unsafe int GetSourceServerData( out byte* data, out int length )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader4.GetSourceServerData");

        return this.Inner4.GetSourceServerData( out data, out length );
    }

    public unsafe int GetPortableDebugMetadata( out byte* metadata, out int size )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader4.GetPortableDebugMetadata");

        return this.Inner4.GetPortableDebugMetadata( out metadata, out size );
    }

    public int MatchesModule( Guid guid, uint timestamp, int age, out bool result )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader4.MatchesModule");

        return this.Inner4.MatchesModule( guid, timestamp, age, out result );
    }

    /// <summary>
    /// Two GetSourceServerData methods coexist because the two interfaces order their out
    /// parameters differently. This one, with length first, serves ISymUnmanagedSourceServerModule
    /// and checks at call time whether the inner reader supports it, otherwise returning E_NOTIMPL
    /// with a null pointer and zero length.
    /// </summary>
    public unsafe int GetSourceServerData( out int length, out byte* data )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedSourceServerModule.GetSourceServerData");

        if ( this._inner is ISymUnmanagedSourceServerModule ssm )
        {
            return ssm.GetSourceServerData( out length, out data );
        }
        else
        {
           data = default;
           length = 0;
           return unchecked((int)0x80004001); // E_NOTIMPL
        }
    }
}

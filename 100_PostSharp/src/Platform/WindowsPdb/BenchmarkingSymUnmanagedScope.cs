/*
 * Wraps a native PDB scope so each ISymUnmanagedScope call is measured under the "WindowsPdb.COM"
 * source and then forwarded. Navigation keeps the instrumentation: GetParent and GetChildren wrap
 * the scopes they return, and GetMethod wraps its method through
 * BenchmarkingSymUnmanagedMethod.Wrap. A caller walking the scope tree therefore keeps receiving
 * wrappers. Wrap chooses BenchmarkingSymUnmanagedScope2 for inner scopes that implement
 * ISymUnmanagedScope2.
 */
using Microsoft.DiaSymReader;
using PostSharp.CoreBenchmark;

namespace PostSharp.Platform.WindowsPdb;

/// <summary>
/// Instruments a <see cref="ISymUnmanagedScope"/> for CoreBenchmarks.
/// </summary>
internal class BenchmarkingSymUnmanagedScope : ISymUnmanagedScope
{
    private const string Source = "WindowsPdb.COM";

    /// <summary>
    /// Protected, so subclasses can use the wrapped object directly.
    /// </summary>
    protected readonly ISymUnmanagedScope _inner;

    public ISymUnmanagedScope Inner => this._inner;

    protected BenchmarkingSymUnmanagedScope( ISymUnmanagedScope inner )
    {
        this._inner = inner;
    }

    /// <summary>
    /// Null stays null, so a null out value from an inner call is returned as null. Objects
    /// implementing ISymUnmanagedScope2 get the Scope2 wrapper, so that interface stays reachable
    /// on the result.
    /// </summary>
    public static ISymUnmanagedScope Wrap( ISymUnmanagedScope inner )
    {
        if ( inner is null )
        {
            return null;
        }

        if ( inner is ISymUnmanagedScope2 inner2 )
        {
            return new BenchmarkingSymUnmanagedScope2( inner2 );
        }

        return new BenchmarkingSymUnmanagedScope( inner );
    }

    public static void WrapArray( ISymUnmanagedScope[] scopes, int count )
    {
        if ( scopes is null )
        {
            return;
        }

        // Each slot up to the smaller of count and the array length goes through Wrap, so null
        // slots stay null.
        for ( var i = 0; i < count && i < scopes.Length; i++ )
        {
            scopes[i] = Wrap( scopes[i] );
        }
    }

    #region ISymUnmanagedScope

    /// <summary>
    /// The result passes through the method Wrap, so an async method keeps its async interface.
    /// </summary>
    public int GetMethod( out ISymUnmanagedMethod method )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedScope.GetMethod");

        var success = this._inner.GetMethod( out method );
        method = BenchmarkingSymUnmanagedMethod.Wrap( method );

        return success;
    }

    public int GetParent( out ISymUnmanagedScope scope )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedScope.GetParent");

        var success = this._inner.GetParent( out scope );
        scope = Wrap( scope );

        return success;
    }

    public int GetChildren( int bufferLength, out int count, ISymUnmanagedScope[] scopes )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedScope.GetChildren");

        // The inner scope fills the caller's array, then its first count entries are replaced with
        // wrappers in place.
        var success = this._inner.GetChildren( bufferLength, out count, scopes );
        WrapArray( scopes, count );

        return success;
    }

    public int GetStartOffset( out int offset )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedScope.GetStartOffset");

        return this._inner.GetStartOffset( out offset );
    }

    public int GetEndOffset( out int offset )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedScope.GetEndOffset");

        return this._inner.GetEndOffset( out offset );
    }

    public int GetLocalCount( out int count )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedScope.GetLocalCount");

        return this._inner.GetLocalCount( out count );
    }

    public int GetLocals( int bufferLength, out int count, ISymUnmanagedVariable[] locals )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedScope.GetLocals");

        // Locals and namespaces are returned without wrappers.
        return this._inner.GetLocals( bufferLength, out count, locals );
    }

    public int GetNamespaces( int bufferLength, out int count, ISymUnmanagedNamespace[] namespaces )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedScope.GetNamespaces");

        return this._inner.GetNamespaces( bufferLength, out count, namespaces );
    }

    #endregion
}

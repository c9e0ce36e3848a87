/*
 * Wraps a native PDB method so each ISymUnmanagedMethod call is measured under the
 * "WindowsPdb.COM" source and then forwarded. Scopes returned by the inner method are wrapped
 * through BenchmarkingSymUnmanagedScope.Wrap. Document arguments that are
 * BenchmarkingSymUnmanagedDocument wrappers are unwrapped through Inner before forwarding, so the
 * native object receives its own documents while callers keep getting instrumented objects. Wrap
 * picks the async subclass when the inner object supports ISymUnmanagedAsyncMethod.
 */
using Microsoft.DiaSymReader;
using PostSharp.CoreBenchmark;

namespace PostSharp.Platform.WindowsPdb;

/// <summary>
/// Instruments a <see cref="ISymUnmanagedMethod"/> for CoreBenchmarks.
/// </summary>
internal class BenchmarkingSymUnmanagedMethod : ISymUnmanagedMethod
{
    private const string Source = "WindowsPdb.COM";

    /// <summary>
    /// Protected so the async subclass can cast it to ISymUnmanagedAsyncMethod.
    /// </summary>
    protected readonly ISymUnmanagedMethod _inner;

    /// <summary>
    /// Lets the reader wrapper pass the native method back in GetMethodVersion.
    /// </summary>
    public ISymUnmanagedMethod Inner => this._inner;

    protected BenchmarkingSymUnmanagedMethod( ISymUnmanagedMethod inner )
    {
        this._inner = inner;
    }

    /// <summary>
    /// Null stays null. An inner object that also implements ISymUnmanagedAsyncMethod gets the
    /// async wrapper, so callers that cast the result to that interface still succeed.
    /// </summary>
    public static ISymUnmanagedMethod Wrap( ISymUnmanagedMethod inner )
    {
        if ( inner is null )
        {
            return null;
        }

        if ( inner is ISymUnmanagedAsyncMethod inner2 )
        {
            return new BenchmarkingSymUnmanagedAsyncMethod( inner2 );
        }

        return new BenchmarkingSymUnmanagedMethod( inner );
    }

    /// <summary>
    /// Unlike the document version, this goes through Wrap, so null slots stay null and async
    /// methods get the async wrapper; the loop stops at whichever of count and the array length is
    /// smaller.
    /// </summary>
    public static void WrapArray( ISymUnmanagedMethod[] methods, int count )
    {
        if ( methods is null )
        {
            return;
        }

        for ( var i = 0; i < count && i < methods.Length; i++ )
        {
            methods[i] = Wrap( methods[i] );
        }
    }

    #region ISymUnmanagedMethod

    public int GetToken( out int methodToken )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetToken");

        return this._inner.GetToken( out methodToken );
    }

    public int GetSequencePointCount( out int count )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetSequencePointCount");

        return this._inner.GetSequencePointCount( out count );
    }

    public int GetRootScope( out ISymUnmanagedScope scope )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetRootScope");

        // The HRESULT from the inner call is kept and returned after wrapping; a null scope out
        // value passes through Wrap as null.
        var success = this._inner.GetRootScope( out scope );
        scope = BenchmarkingSymUnmanagedScope.Wrap( scope );

        return success;
    }

    public int GetScopeFromOffset( int offset, out ISymUnmanagedScope scope )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetScopeFromOffset");

        var success = this._inner.GetScopeFromOffset( offset, out scope );
        scope = BenchmarkingSymUnmanagedScope.Wrap( scope );

        return success;
    }

    public int GetOffset( ISymUnmanagedDocument document, int line, int column, out int offset )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetOffset");

        // A wrapper handed out earlier is swapped for its inner document, so the native method
        // receives the object it produced; any other document, null included, is passed as is.
        ISymUnmanagedDocument unwrappedDocument = document is BenchmarkingSymUnmanagedDocument bdoc ? bdoc.Inner : document;
        return this._inner.GetOffset( unwrappedDocument, line, column, out offset );
    }

    public int GetRanges( ISymUnmanagedDocument document, int line, int column, int bufferLength, out int count, int[] ranges )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetRanges");

        ISymUnmanagedDocument unwrappedDocument = document is BenchmarkingSymUnmanagedDocument bdoc ? bdoc.Inner : document;
        return this._inner.GetRanges( unwrappedDocument, line, column, bufferLength, out count, ranges );
    }

    public int GetParameters( int bufferLength, out int count, ISymUnmanagedVariable[] parameters )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetParameters");

        return this._inner.GetParameters( bufferLength, out count, parameters );
    }

    public int GetNamespace( out ISymUnmanagedNamespace ns )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetNamespace");

        return this._inner.GetNamespace( out ns );
    }

    public int GetSourceStartEnd( ISymUnmanagedDocument[] documents, int[] lines, int[] columns, out bool defined )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetSourceStartEnd");

        return this._inner.GetSourceStartEnd( documents, lines, columns, out defined );
    }

    public int GetSequencePoints( int bufferLength, out int count, int[] offsets, ISymUnmanagedDocument[] documents, int[] startLines, int[] startColumns, int[] endLines, int[] endColumns )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedMethod.GetSequencePoints");

        return this._inner.GetSequencePoints( bufferLength, out count, offsets, documents, startLines, startColumns, endLines, endColumns );
    }

    #endregion
}

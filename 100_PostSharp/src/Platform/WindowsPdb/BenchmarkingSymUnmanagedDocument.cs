/*
 * Wraps a native PDB document so each ISymUnmanagedDocument call is measured through
 * Instrumentation.DebugReader. Because the call is null-conditional, it becomes a no-op when
 * DebugReader is null. The reader and method wrappers create these through Wrap or WrapArray when
 * they hand documents out, and unwrap them through Inner before passing documents back to native
 * code. The disposable from Measure is released when each method returns, so the measured span
 * includes the forwarded call.
 */
using Microsoft.DiaSymReader;
using PostSharp.CoreBenchmark;
using System;

namespace PostSharp.Platform.WindowsPdb;

/// <summary>
/// Instruments a <see cref="ISymUnmanagedDocument"/> for CoreBenchmarks.
/// </summary>
internal sealed class BenchmarkingSymUnmanagedDocument : ISymUnmanagedDocument
{
    private const string Source = "WindowsPdb.COM";

    private readonly ISymUnmanagedDocument _inner;

    public ISymUnmanagedDocument Inner => this._inner;

    /// <summary>
    /// Private, so wrappers are made only through Wrap and WrapArray, which both handle null.
    /// </summary>
    private BenchmarkingSymUnmanagedDocument( ISymUnmanagedDocument inner )
    {
        this._inner = inner;
    }

    /// <summary>
    /// Returns null for null input, so a lookup that leaves its out value null stays null instead
    /// of becoming a wrapper around nothing.
    /// </summary>
    public static ISymUnmanagedDocument Wrap( ISymUnmanagedDocument inner )
    {
        if ( inner is null )
        {
            return null;
        }

        return new BenchmarkingSymUnmanagedDocument( inner );
    }

    /// <summary>
    /// Replaces entries in place after the inner reader filled the caller's buffer; count is the
    /// number that inner call reported.
    /// </summary>
    public static void WrapArray( ISymUnmanagedDocument[] documents, int count )
    {
        if ( documents is null )
        {
            return;
        }

        // Bounded by both count and the array length, so an oversized count never indexes past the
        // buffer: with count 5 and a 3-element array, only indices 0 to 2 are visited.
        for ( var i = 0; i < count && i < documents.Length; i++ )
        {
            // Null slots are left null rather than wrapped.
            if ( documents[i] is not null ) {
                documents[i] = new BenchmarkingSymUnmanagedDocument( documents[i] );
            }
        }
    }

    #region ISymUnmanagedDocument
    /// <summary>
    /// Only the measurement is added; the inner document writes into the caller's buffer and sets
    /// count.
    /// </summary>
    public int GetUrl( int bufferSize, out int count, char[] buffer )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.GetUrl");

        return this._inner.GetUrl( bufferSize, out count, buffer );
    }

    public int GetDocumentType( ref Guid documentType )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.GetDocumentType");

        return this._inner.GetDocumentType( ref documentType );
    }

    public int GetLanguage( ref Guid language )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.GetLanguage");

        return this._inner.GetLanguage( ref language );
    }

    public int GetLanguageVendor( ref Guid languageVendor )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.GetLanguageVendor");

        return this._inner.GetLanguageVendor( ref languageVendor );
    }

    public int GetChecksumAlgorithmId( ref Guid checksumAlgorithmId )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.GetChecksumAlgorithmId");

        return this._inner.GetChecksumAlgorithmId( ref checksumAlgorithmId );
    }

    public int GetChecksum( int bufferSize, out int count, byte[] buffer )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.GetChecksum");

        return this._inner.GetChecksum( bufferSize, out count, buffer );
    }

    public int FindClosestLine( int line, out int closestLine )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.FindClosestLine");

        return this._inner.FindClosestLine( line, out closestLine );
    }

    public int HasEmbeddedSource( out bool value )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.HasEmbeddedSource");

        return this._inner.HasEmbeddedSource( out value );
    }

    public int GetSourceLength( out int length )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.GetSourceLength");

        return this._inner.GetSourceLength( out length );
    }

    public int GetSourceRange( int startLine, int startColumn, int endLine, int endColumn, int bufferLength, out int count, byte[] buffer )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedDocument.GetSourceRange");

        return this._inner.GetSourceRange( startLine, startColumn, endLine, endColumn, bufferLength, out count, buffer );
    }

    #endregion
}

/*
 * Wraps an INativeInterface object behind the ISymbolDocumentWriter interface. The constructor
 * stores the object, and GetImplementation returns it. Both writer operations throw
 * NotSupportedException.
 */
using System;
using System.Diagnostics.SymbolStore;

#region Symbol Wrapper class

/// <summary>
/// Implements the <see cref="ISymbolDocumentWriter"/> interface in terms of the
/// internal <see cref="INativeInterface"/> interface.
/// </summary>
internal class SymbolDocumentWriterAdapter : ISymbolDocumentWriter
{
    private INativeInterface implementation;

    public SymbolDocumentWriterAdapter(INativeInterface impl)
    {
        this.SetImplementation(impl);
    }

    public INativeInterface GetImplementation()
    {
        return this.implementation;
    }

    private void SetImplementation(INativeInterface impl)
    {
        this.implementation = impl;
    }

    #region ISymbolDocumentWriter Members

    /// <summary>
    /// Embedding source text is not supported, so callers get an exception instead of a call that
    /// silently does nothing.
    /// </summary>
    public void SetSource(byte[] source)
    {
        throw new NotSupportedException();
    }

    public void SetCheckSum(Guid algorithmId, byte[] checkSum)
    {
        throw new NotSupportedException();
    }

    #endregion
}

#endregion

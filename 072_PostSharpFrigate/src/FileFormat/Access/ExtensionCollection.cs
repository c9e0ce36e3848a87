/*
 * Treats a record's extensions as a chain. The head record's header stores the extension count,
 * and each record's extension field references the next extension. Enumeration follows that chain,
 * Add appends to its tail, and Find returns the first extension of the requested record type.
 */
using PostSharp.Frigate.FileFormat.Structure;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Frigate.FileFormat.Access;

internal struct ExtensionCollection : IReadOnlyCollection<RecordAddress>
{
    private readonly RecordAddress address;

    public ExtensionCollection( RecordAddress address )
    {
        this.address = address;
    }

    public unsafe int Count => this.address.Header->ExtensionCount;

    public IEnumerator<RecordAddress> GetEnumerator() => new ExtensionEnumerator( this.address );

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    /// <summary>
    /// Add walks to the tail of the chain, which is the head itself when there are no extensions,
    /// and writes the new record's RVA into the tail's extension field. It then increments the
    /// count on the head only, because the enumerator limits its walk by that count.
    /// </summary>
    public unsafe void Add( RecordAddress newExtension )
    {
        // Find the last extension record.
        var extension = this.address;

        using ( var e = this.GetEnumerator() )
        {
            while ( e.MoveNext() )
            {
                extension = e.Current;
            }
        }

        // Write the extension reference at the extension reference field.
        *PostSharp.Frigate.FileFormat.Structure.RecordHeader.GetExtension( extension.Header ) =
            new RecordReference( newExtension.Rva );

        // Increment the extension count.
        this.address.Header->ExtensionCount++;
    }

    public unsafe RecordAddress<T> Find<T>()
        where T : unmanaged, ILogFileRecord
    {
        if ( this.address.IsNull || !this.address.Header->IsExtensible )
        {
            return RecordAddress<T>.Null;
        }

        foreach ( var extension in this )
        {
            if ( extension.Is<T>() )
            {
                return (RecordAddress<T>) extension;
            }
        }

        return RecordAddress<T>.Null;
    }
}

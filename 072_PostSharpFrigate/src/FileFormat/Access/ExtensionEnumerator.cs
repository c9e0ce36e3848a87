/*
 * Walks a record's extension chain one link at a time, starting at the head record and following
 * the extension reference of each current record.
 */
using PostSharp.Frigate.FileFormat.Structure;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Frigate.FileFormat.Access;

internal struct ExtensionEnumerator : IEnumerator<RecordAddress>
{
    private readonly RecordAddress address;
    private RecordAddress current;
    private int index;

    public ExtensionEnumerator( RecordAddress address )
    {
        this.address = address;
        this.current = address;
        this.index = -1;
    }

    public RecordAddress Current => this.current;

    object? IEnumerator.Current => this.Current;

    public void Dispose()
    {
        // Nothing to do.
    }

    public unsafe bool MoveNext()
    {
        // The head's ExtensionCount limits the walk, not the links themselves. With a count of 2,
        // index goes from -1 to 0 to 1, and the third call stops because 1 < 1 is false. With a
        // count of 0, nothing is yielded.
        if ( this.index < this.address.Header->ExtensionCount - 1 )
        {
            this.index++;
            var nextExtensionReference = RecordHeader.GetExtension( this.current.Header );
            this.current = this.current.Page.GetRecordAddress( nextExtensionReference->Rva, default );
            return true;
        }

        return false;
    }

    public void Reset()
    {
        this.current = this.address;
        this.index = -1;
    }
}

/*
 * Reads the serialized arguments of a formatting-string record from a raw byte range. The range
 * opens with a reference to a FormattingStringRecord, which supplies Count. The arguments follow
 * that reference, and each one begins with a four-byte int giving the distance to the next
 * argument. The nested Enumerator steps through these size prefixes with pointer arithmetic and
 * yields a SerializedValueModel for the bytes after each prefix.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Frigate.FileFormat.Model;

public readonly struct FormattingStringArgumentCollection : IReadOnlyCollection<SerializedValueModel>
{
    private readonly unsafe byte* address;
    private readonly int size;
    private readonly LogFilePage? page;

    internal unsafe FormattingStringArgumentCollection( nint address, int size )
    {
        this.address = (byte*) address;
        this.size = size;
        this.page = null;
    }

    /// <summary>
    /// The range ends RecordSize bytes after the record's value pointer. The page is kept so that
    /// references inside the range can be resolved.
    /// </summary>
    internal unsafe FormattingStringArgumentCollection( RecordAddress<StringRecord> address )
    {
        this.address = (byte*) address.Value;
        this.size = address.Header->RecordSize;
        this.page = address.Page;
    }

    /// <summary>
    /// Count is read from the referenced formatting-string record, not found by walking the
    /// arguments.
    /// </summary>
    public unsafe int Count => this.FormattingString.Value->ParameterCount;

    private unsafe RecordAddress<FormattingStringRecord> FormattingString
        => this.page!.GetRecordAddress<FormattingStringRecord>( *(RecordReference<FormattingStringRecord>*) this.address );

    #region Enumerator

    public unsafe Enumerator GetEnumerator() => new( this.address, this.size, this.page! );

    IEnumerator<SerializedValueModel> IEnumerable<SerializedValueModel>.GetEnumerator() => this.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

    public struct Enumerator : IEnumerator<SerializedValueModel>
    {
        private readonly LogFilePage page;
        private readonly unsafe byte* start;
        private unsafe byte* current;
        private readonly unsafe byte* end;

        internal unsafe Enumerator( byte* address, int size, LogFilePage page )
        {
            this.start = address;
            this.page = page;
            this.current = null;
            this.end = this.start + size;
        }

        public unsafe SerializedValueModel Current
        {
            get
            {
                // Returns default before the first MoveNext, while current is null, or when fewer
                // than four bytes remain for a size prefix. Otherwise the value starts just past
                // the prefix.
                if ( this.current == null || this.current >= this.end || this.end - this.current < sizeof( int ) )
                {
                    return default;
                }

                this.CheckCurrent();

                return new SerializedValueModel( this.current + sizeof( int ), this.page );
            }
        }

        object? IEnumerator.Current => this.Current;

        void IDisposable.Dispose() { }

        public unsafe bool MoveNext()
        {
            if ( this.current == null )
            {
                // First iteration.
                if ( this.start == null )
                {
                    return false;
                }

                // The first argument sits right after the leading reference to the
                // formatting-string record.
                this.current = this.start + sizeof( RecordReference );
                this.CheckCurrent();

                return true;
            }

            var remaining = this.end - this.current;

            if ( remaining < sizeof( int ) )
            {
                return false;
            }

            var sizeOfCurrent = *(int*) this.current;

            // A non-positive size would loop or step backwards, and a size that reaches the end
            // leaves no room for another argument. For example, with 40 bytes remaining and a size
            // of 12, current moves 12 bytes ahead.
            if ( sizeOfCurrent <= 0 || sizeOfCurrent >= remaining )
            {
                return false;
            }

            var newCurrent = this.current + sizeOfCurrent;

            if ( newCurrent < this.end )
            {
                this.current = newCurrent;
                this.CheckCurrent();

                return true;
            }
            else
            {
                return false;
            }
        }

        private void CheckCurrent()
        {
        }

        public unsafe void Reset()
        {
            // Clearing current makes the next MoveNext start again at the first argument.
            this.current = null;
        }
    }

    #endregion
}

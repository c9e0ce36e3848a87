/*
 * Enumerates the parameters of a formatted string record. Each parameter descriptor from the
 * string's template record is paired with the serialized argument stored at the same position. The
 * string record's payload starts with a reference to its FormattingStringRecord, and the count
 * comes from that template. The enumerator walks the template's parameter table and an argument
 * enumerator over the string record's bytes in lockstep.
 */
using PostSharp.Frigate.FileFormat.Access;
using PostSharp.Frigate.FileFormat.Structure;
using System.Collections;
using System.Collections.Generic;

namespace PostSharp.Frigate.FileFormat.Model
{
    public readonly unsafe struct FormattingStringParameterCollection : IReadOnlyCollection<FormattingStringParameterModel>
    {
        private readonly RecordAddress<StringRecord> address;

        internal FormattingStringParameterCollection( RecordAddress<StringRecord> address )
        {
            this.address = address;
        }

        /// <summary>
        /// Reads the template's ParameterCount directly. The enumerator, by contrast, yields
        /// nothing when the template reference is null.
        /// </summary>
        public int Count => this.FormattingString.Value->ParameterCount;

        /// <summary>
        /// Reinterprets the first bytes of the string record's payload as an untyped
        /// RecordReference, then retypes it as a template reference before resolving it on the same
        /// page.
        /// </summary>
        private RecordAddress<FormattingStringRecord> FormattingString
            => this.address.Page.GetRecordAddress<FormattingStringRecord>( (RecordReference<FormattingStringRecord>) ( *(RecordReference*) this.address.Value ) );

        public Enumerator GetEnumerator() => new Enumerator( this.address );

        IEnumerator<FormattingStringParameterModel> IEnumerable<FormattingStringParameterModel>.GetEnumerator() => this.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        public struct Enumerator : IEnumerator<FormattingStringParameterModel>
        {
            private FormattingStringArgumentCollection.Enumerator argumentEnumerator;
            private RecordAddress<FormattingStringRecord> formattingString;
            private int index;

            internal Enumerator( RecordAddress<StringRecord> address )
            {
                // Receives the payload start, the header's RecordSize and the page, which bound
                // the serialized arguments it walks inside this record.
                this.argumentEnumerator = new FormattingStringArgumentCollection.Enumerator(
                    (byte*) address.Value,
                    address.Header->RecordSize,
                    address.Page );
                this.formattingString = address.Page.GetRecordAddress<FormattingStringRecord>( (RecordReference<FormattingStringRecord>) ( *(RecordReference*) address.Value ) );
                // -1 means the position before the first parameter, so MoveNext must be called
                // before Current.
                this.index = -1;
            }

            public FormattingStringParameterModel Current
            {
                get
                {
                    // Past the last parameter, or when there is no template, Current falls back to
                    // a default model.
                    if ( !this.formattingString.IsNull && this.index < this.formattingString.Value->ParameterCount )
                    {
                        return new FormattingStringParameterModel( this.formattingString, this.index, this.argumentEnumerator.Current );
                    }
                    else
                    {
                        return default;
                    }
                }
            }

            object IEnumerator.Current => this.Current;

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                // Stops at ParameterCount - 1. With 3 parameters, the first three calls move index
                // from -1 to 0, 1 and 2. The fourth call returns false without advancing the
                // argument enumerator.
                if ( !this.formattingString.IsNull && this.index < this.formattingString.Value->ParameterCount - 1 )
                {
                    this.index++;
                    this.argumentEnumerator.MoveNext();
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void Reset()
            {
                // Both cursors are rewound together so they stay aligned.
                this.index = -1;
                this.argumentEnumerator.Reset();
            }
        }
    }
}

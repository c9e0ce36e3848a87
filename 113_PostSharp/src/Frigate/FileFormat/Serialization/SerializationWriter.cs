/*
 * Writes length-prefixed, type-tagged values into a pinned byte buffer whose address is exposed
 * through Address. The first sizeof(RecordReference) bytes hold the formatting-string reference,
 * and records follow it. Each value goes through TrySerialize, which picks a serializer from
 * SerializerRepository; that serializer calls back into the TryWrite overloads to append its
 * payload. Two cursors share the state: current advances while bytes are written, and committed
 * marks the end of the last complete record, so Rollback can undo a failed write. Dispose or the
 * finalizer releases the pin.
 */
using PostSharp.Frigate.FileFormat.Structure;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace PostSharp.Frigate.FileFormat.Serialization
{
    internal unsafe partial class SerializationWriter : IDisposable
    {
        private GCHandle handle;
        /// <summary>
        /// current is the next write position, end is one past the last byte of the buffer, and
        /// committed is the end of the last whole record; committed never passes current.
        /// </summary>
        private byte* current, end, committed;
        private RecordReference* formattingString;

        public SerializationWriter( int capacity = short.MaxValue )
        {
            byte[] buffer = new byte[capacity];
            // Pinning keeps the array at a fixed address for as long as the handle lives, which
            // every raw pointer below relies on; DisposeImpl frees the handle.
            this.handle = GCHandle.Alloc( buffer, GCHandleType.Pinned );
            this.Address = this.handle.AddrOfPinnedObject();
            this.formattingString = (RecordReference*) this.Address;
            this.end = (byte*) this.Address + capacity;
            this.ResetPosition( );
        }

        public IntPtr Address { get; }

        private void ResetPosition()
        {
            // Both cursors skip the reserved formatting-string slot at the start of the buffer, so
            // records never overwrite it.
            this.current = this.committed = (byte*)this.Address + sizeof( RecordReference );
        }

        public void Reset()
        {
            PostSharp.Patterns.Utilities.BufferHelper.ZeroMemory( (byte*) this.Address, this.Length );
            this.ResetPosition( );
        }

        public RecordReference<FormattingStringRecord> FormattingString
        {
            get => (RecordReference<FormattingStringRecord>) (*this.formattingString);
            set => *this.formattingString = (RecordReference) value;
        }

        /// <summary>
        /// Each record is a 4-byte length, a 1-byte SerializationType and then the payload. The
        /// length counts all three, so an int record is 4 + 1 + 4 = 9. When space runs out the
        /// method returns false, and committed records are left as they were.
        /// </summary>
        public bool TrySerialize<T>( in T value )
        {
            if ( this.current + 5 >= this.end )
            {
                return false;
            }

            int* length = (int*) this.current;
            this.current += 4;

            byte* type = this.current;
            this.current++;

            if ( value == null )
            {
                *type = (byte) SerializationType.Null;
            }
            else
            {
                var serializer = SerializerRepository.GetSerializer<T>( );
                *type = (byte) serializer.SerializationType;


                // Moving current back to committed discards the partial payload and also drops the
                // length and type bytes reserved above.
                if ( !serializer.TryWrite( this, value ) )
                {
                    this.Rollback( );
                    return false;
                }
            }

            *length = (int) (this.current - this.committed);


            this.Commit();
            return true;
        }
 
        public bool TryWrite<T>( in T value)
            where T : unmanaged
        {
            // When the value does not fit, the method returns false without moving current, so the
            // caller can roll back.
            if (this.current + sizeof(T) >= end)
            {
                return false;
            }

            *(T*)this.current = value;
            this.current += sizeof(T);
            return true;
        }

        private void Commit()
        {
            this.committed = this.current;
        }

        private void Rollback()
        {
            this.current = this.committed;
        }


        public bool TryWrite( string value)
        {
            if ( value == null  )
                throw new ArgumentNullException( nameof(value) );
          
            fixed (char* chars = value)
            {
                return this.TryWrite(chars, value.Length);
            }
        }

        /// <summary>
        /// Writes a 2-byte char count and then copies length + 1 UTF-16 chars, one past the counted
        /// text. For example, "abc" takes 2 + 8 = 10 bytes.
        /// </summary>
        private  bool TryWrite(char* chars, int length )
        {
            int size = (length + 1) * 2;
            if (this.current + 2 + size >= end )
            {
                return false;
            }

            *(short*) this.current = (short) length;
            this.current += 2;
            Patterns.Utilities.BufferHelper.CopyMemory(this.current, chars, size);
            this.current += size;
            return true;
        }

        public bool TryWrite(Patterns.Formatters.UnsafeString value)
        {
            if ( value == null )
                throw new ArgumentNullException( nameof(value) );

            char* chars = (char*) value.Buffer;
            return TryWrite( chars, value.Length );
        }

        ~SerializationWriter()
        {
            // This runs only when Dispose was never called, because Dispose suppresses
            // finalization. It frees the pin so the array can be collected.
            this.DisposeImpl();
        }

        private void DisposeImpl()
        {
            // Free clears the handle, so this check makes a second Dispose call do nothing.
            if (this.handle.IsAllocated)
            {
                this.handle.Free();
            }
        }

      

        public void Dispose()
        {
            this.DisposeImpl();
            GC.SuppressFinalize(this);
        }
    }
}

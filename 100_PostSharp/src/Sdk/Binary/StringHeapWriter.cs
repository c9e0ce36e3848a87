/*
 * Builds a metadata string heap of null-terminated UTF-8 strings and returns the byte offset of
 * each string. Repeated requests for the same string, compared ordinally, return the offset of its
 * first copy, so each distinct string is stored once.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.Collections;
#pragma warning disable 282

namespace PostSharp.Sdk.Binary
{
    internal sealed class StringHeapWriter : HeapWriter
    {
        /// <summary>
        /// Maps each string already written to its heap offset. The ordinal comparer makes strings
        /// that differ only in case get separate entries.
        /// </summary>
        private readonly Dictionary<string, uint> strings = new Dictionary<string, uint>(1024, StringComparer.Ordinal);

        public StringHeapWriter()
        {
            // The empty string must be written at the beginning of the heap.
            this.Writer.WriteByte(0);
        }

        public uint GetString(string s)
        {
            uint offset;
            if (!this.strings.TryGetValue(s, out offset))
            {
                offset = this.WriteString(s);
                this.strings.Add(s, offset);
            }

            return offset;
        }

        private unsafe uint WriteString(string s)
        {
            fixed (char* pValue = s)
            {
                uint offset = (uint)this.Writer.Offset;
                // Reserves the worst-case UTF-8 size plus one byte, but the writer advances only
                // by the bytes actually produced. For example, "abc" advances 3 bytes and then
                // gets its terminator.
                int byteCount = Encoding.UTF8.GetMaxByteCount(s.Length) + 1;
                byte* pBuffer = this.Writer.GetAddress(byteCount);
                int bytesWritten = Encoding.UTF8.GetBytes(pValue, s.Length, pBuffer, byteCount);
                this.Writer.Move(bytesWritten);
                this.Writer.WriteByte(0); // null-terminate the string

                return offset;
            }
        }
    }
}

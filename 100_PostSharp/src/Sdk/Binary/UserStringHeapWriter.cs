/*
 * Writes string literals into a user-string heap as blobs and remembers the heap index of each
 * literal, so a repeated literal is written once. GetUserString checks the cache and calls
 * WriteUserString only on a miss. That blob holds two bytes per UTF-16 char followed by one
 * trailing flag byte.
 */
#pragma warning disable 1591      // ignore missing XML documentation

using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Binary;

internal sealed class UserStringHeapWriter : BlobHeapWriter
{
    /// <summary>
    /// Maps each literal already written to the index that BeginWriteBlob returned for it.
    /// </summary>
    private readonly Dictionary<LiteralString, uint> entries = new(8192);


    public UserStringHeapWriter(bool optimize) : base(optimize)
    {
    }

    public uint GetUserString(LiteralString s)
    {
        if (!this.entries.TryGetValue(s, out var index))
        {
            index = this.WriteUserString(s);
            this.entries.Add(s, index);
        }

        return index;
    }

    private unsafe uint WriteUserString(LiteralString s)
    {

        uint index;
        // A null or zero-length string takes the else branch and becomes a blob holding a single
        // zero byte.
        if (s.Chars != null && s.Length > 0)
        {
            // allocate space to max number of bytes
            int length = s.Length;


            // Compute the heap length
            var cookie = this.BeginWriteBlob(length * 2 + 1, length * 2 + 1, out var writer, out index);

            fixed (char* pc = s.Chars)
            {
                var pFrom = (ushort*)pc;
                var pEnd = (ushort*)(pc + length);
                // Space is requested for 2*length+1 bytes, and each char is copied unchanged as a
                // raw 16-bit value.
                var pTo = (ushort*)writer.GetAddress(2 * length + 1);
                byte highFlag = 0;
                while (pFrom < pEnd)
                {
                    var code = *pFrom;


                    *pTo = code;
                    if (code >= 0x7f)
                        highFlag = 1;
                    else
                    {
                        switch (code)
                        {
                            case 0x1:
                            case 0x2:
                            case 0x3:
                            case 0x4:
                            case 0x5:
                            case 0x6:
                            case 0x7:
                            case 0x8:



                            case 0xe:
                            case 0xf:
                            case 0x10:
                            case 0x11:
                            case 0x12:
                            case 0x13:
                            case 0x14:
                            case 0x15:
                            case 0x16:
                            case 0x17:
                            case 0x18:
                            case 0x19:
                            case 0x1a:
                            case 0x1b:
                            case 0x1c:
                            case 0x1d:
                            case 0x1e:
                            case 0x1f:






                            case 2 + 0x25:
                            case 2 + 0x2b:
                                highFlag = 1;
                                break;
                        }
                    }

                    pFrom++;
                    pTo++;
                }

                // length in char count only (excluding the final byte) 
                writer.Move(2 * length);
                // After moving past the 2*length char bytes, the flag becomes the final byte, so
                // "ab" is written as the five bytes 61 00 62 00 00.
                writer.WriteByte(highFlag);
            }
            // Closes the blob opened by BeginWriteBlob with the same cookie.
            this.EndWriteBlob(cookie);
        }
        else
        {
            // The empty blob
            var cookie = this.BeginWriteBlob(1, 1, out var writer, out index);
            writer.WriteByte(0);
            this.EndWriteBlob(cookie);
        }

        return index;
    }
}

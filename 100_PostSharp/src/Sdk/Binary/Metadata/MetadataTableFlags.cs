/*
 * Bit set of metadata tables in a single long, where bit i stands for table ordinal i. The
 * indexers read and set single bits, Count counts all 64 bits, and ToString names the set ordinals
 * among the first 56.
 */
using System.Text;

namespace PostSharp.Sdk.Binary.Metadata
{
    // Set of metadata tables, one bit per table, stored in 64 bits.
    internal struct MetadataTableFlags
    {
        public long Value;

        public bool this[int index]
        {
            get
            {
                // C# masks long shift counts to six bits, so an index of 64 addresses bit 0 again.
                return (Value & (1L << index)) != 0;
            }
            set
            {
                if (value)
                    this.Value |= (1L << index);
                else
                    this.Value &= ~(1L << index);
            }
        }

        public bool this[MetadataTableOrdinal index]
        {
            get
            {
                return this[(int)index];
            }
            set
            {
                this[(int)index] = value;
            }
        }

        public int Count()
        {
            int count = 0;
            long value = this.Value;
            // Counts all 64 bits; for example, a Value of 0b1011 gives 3.
            for (int i = 0; i < 64; i++)
            {
                if ((value & 0x1) != 0) count++;
                value >>= 1;
            }
            return count;
        }

        public static MetadataTableFlags Null;

        public override string ToString()
        {
            bool comma = false;
            StringBuilder builder = new StringBuilder();
            // Only bits 0 to 55 are printed; bits 56 to 63 are counted by Count but never named
            // here.
            for (int i = 0; i < 56; i++)
            {
                if (this[i])
                {
                    if (comma) builder.Append(", ");
                    builder.Append((MetadataTableOrdinal)i);
                    comma = true;
                }

            }

            return builder.ToString();
        }
    }
}

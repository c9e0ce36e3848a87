/*
 * Renders byte arrays as lowercase two-digit hex text, so {0x0A, 0xFF} becomes "0aff", with "null"
 * written for both a null and an empty array.
 */
namespace PostSharp.Sdk.Utilities
{
    using System.Text;

    internal static class HexHelper
    {
        public static void FormatBytes(byte[] bytes, StringBuilder builder)
        {
            if (bytes != null && bytes.Length > 0)
            {
                foreach (byte b in bytes)
                {
                    builder.AppendFormat("{0:x2}", (int)b);
                }
            }
            else
            {
                builder.Append("null");
            }
        }

        public static string FormatBytes(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return "null";
            }

            // The capacity is only a starting size, and the builder grows for arrays longer than
            // ten bytes.
            StringBuilder sb = new StringBuilder(20);

            FormatBytes(bytes, sb);

            return sb.ToString();
        }
    }
}

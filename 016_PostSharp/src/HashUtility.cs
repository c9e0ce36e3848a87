/*
 * Turns a list of objects into an escaped string and hashes it to a lowercase hex digest that can
 * be used in names.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using PostSharp.Sdk.Utilities;

internal static class HashUtility
{
    public static string ComputeHash(string text)
    {
        string hash;

        using (MD5Managed algorithm = new MD5Managed())
        {
            // Hashes the UTF-8 bytes of the text through the HashAlgorithm base of MD5Managed.
            hash = ToHexString(((HashAlgorithm) algorithm).ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        return hash;
    }

    public static string ToHexString(byte[] bytes)
    {
        StringBuilder builder = new StringBuilder(bytes.Length * 2);

        for (int i = 0; i < bytes.Length; i++)
        {
            // Each byte becomes two lowercase hex digits; for example, 0x0A gives "0a".
            builder.AppendFormat("{0:x2}", bytes[i]);
        }

        return builder.ToString();
    }

    public static string FormatMessage(params object[] objects)
    {
        StringBuilder builder = new StringBuilder();

        foreach (object obj in objects)
        {
            string text = obj.ToString();
            // The escaping keeps the joined result unambiguous: ("a","b") gives "/{a}/{b}", while
            // ("a}/{b") gives "/{a\}\/\{b}".
            string escaped = text.Replace("\\", "\\\\").Replace("/", "\\/").Replace("{", "\\{").Replace("}", "\\}");
            builder.Append("/{");
            builder.Append(escaped);
            builder.Append("}");
        }

        return builder.ToString();
    }
}

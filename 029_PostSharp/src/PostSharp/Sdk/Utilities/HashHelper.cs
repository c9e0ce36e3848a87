using System;
using System.Linq;
using System.Text;

namespace PostSharp.Sdk.Utilities
{
  internal static class HashHelper
  {
    /// <summary>
    /// Computes the hash of a string.
    /// </summary>
    /// <param name="str">String.</param>
    /// <returns>MD5 hash of the string.</returns>
    public static string GetStringHash(string str)
    {
      using (var md5 = new MD5Managed())
      {
        return FormatHex(md5.ComputeHash(Encoding.UTF8.GetBytes(str)));
      }
    }

    /// <summary>
    /// Formats a byte array in an hexadecimal string.
    /// </summary>
    /// <param name="hash">A byte array.</param>
    /// <returns>Hexadecimal representation of <paramref name="hash"/>.</returns>
    public static string FormatHex(byte[] hash)
    {
      var sb = new StringBuilder(hash.Length*2);
      for (int i = 0; i < hash.Length; i++)
      {
        byte b = hash[i];
        sb.AppendFormat("{0:x2}", (int) b);
      }
      return sb.ToString();
    }

    /// <summary>
    /// Generates a string uniquely describing identifying an operation.
    /// This string can be used as a key for hash tables or hashed with <see cref="GetStringHash"/>.
    /// </summary>
    /// <param name="identifierParts">Parts of the identifier.</param>
    /// <returns>A string uniquely describing all the identifier parts.</returns>
    public static string GetIdentifierString( params object[] identifierParts )
    {
      var sb = new StringBuilder();
      foreach ( var part in identifierParts )
      {
        var partString = part.ToString();
        var encodedPart = partString.Replace( "\\", "\\\\" ).Replace( "/", "\\/" ).Replace( "{", "\\{" ).Replace( "}", "\\}" );
        sb.Append( "/{" );
        sb.Append( encodedPart );
        sb.Append( "}" );
      }

      return sb.ToString();
    }
  }
}

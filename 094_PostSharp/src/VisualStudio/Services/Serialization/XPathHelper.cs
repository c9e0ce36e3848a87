/*
 * Builds XPath string literals from arbitrary text. XPath has no escape for quote characters, so
 * the code picks a quote the value lacks. When the value holds both quotes, it builds a concat()
 * expression instead.
 */
#region Using Directives

using System;
using System.Text;

#endregion

namespace PostSharp.VisualStudio.Services.Serialization
{
  internal static class XPathHelper
  {
    /// <summary>
    /// Escapes a string for use as an XPath literal.
    /// </summary>
    public static string EscapeLiteral( string value )
    {
      if ( !value.Contains( "\"" ) )
        return "\"" + value + "\"";

      if ( !value.Contains( "'" ) )
        return "'" + value + "'";

      // Reached only when the value holds both quote kinds. Each double quote becomes a '"'
      // argument, and the text between is double-quoted. For example, a"b'c splits into "a" and
      // "b'c" and gives concat("a", '"', "b'c").
      var builder = new StringBuilder();
      builder.Append( "concat(" );
      var parts = value.Split( '"' );
      for ( var i = 0; i < parts.Length; i++ )
      {
        // Empty pieces from leading, trailing or doubled quotes are skipped. The comma flag then
        // stops a separator from being written before the first argument.
        var comma = i > 0;
        if ( parts[i] != "" )
        {
          if ( i > 0 )
            builder.Append( ", " );

          builder.Append( "\"" );
          builder.Append( parts[i] );
          builder.Append( "\"" );
          comma = true;
        }

        if ( i < parts.Length - 1 )
        {
          if ( comma )
            builder.Append( ", " );

          builder.Append( "'\"'" );
        }
      }

      builder.Append( ")" );
      return builder.ToString();
    }
  }
}

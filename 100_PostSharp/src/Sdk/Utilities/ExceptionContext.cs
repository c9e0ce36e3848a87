using System.Collections.Generic;
using System.Globalization;

namespace PostSharp.Sdk.Utilities
{
  /// <summary>
  /// Maintains an indented context stack. This stack
  /// can possibly be injected as a diagnostics message. 
  /// </summary>
  public static class ExceptionContext
  {
    /// <summary>
    /// This chain is static and shared by every caller, and it is not synchronized.
    /// </summary>
    private static readonly LinkedList<string> contextChain = new LinkedList<string>();

    /// <summary>
    /// Clears the context chain.
    /// </summary>
    public static void Clear()
    {
      contextChain.Clear();
    }

    /// <summary>
    /// Push an message onto the context chain.
    /// </summary>
    /// <param name="format">The message.</param>
    /// <param name="arguments">Optional formatting arguments.</param>
    public static void Push(string format, params object[] arguments)
    {
      string message;

      // With no arguments the format string is used as is, so braces in it need no escaping.
      if ( arguments == null || arguments.Length == 0 )
      {
        message = format;
      }
      else
      {
        message = string.Format( CultureInfo.InvariantCulture, format, arguments );
      }

      // AddFirst keeps the newest entry at the head. Each entry is indented by four spaces.
      contextChain.AddFirst( "    " + message );
    }

    /// <summary>
    /// Gets the context chain.
    /// </summary>
    public static string[] GetStack()
    {
      string[] result = new string[contextChain.Count];
      // The returned array is a copy, ordered newest first.
      contextChain.CopyTo( result, 0 );
      return result;
    }
  }
}

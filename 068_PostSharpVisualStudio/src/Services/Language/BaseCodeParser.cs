/*
 * Declares an immutable parser contract: each method takes a header string and a line and column
 * position and returns the matching token as a TextToken, such as the last keyword, a method,
 * property or indexer name, or an operator keyword.
 */
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.Services.Language
{
    [PostSharp.Patterns.Threading.ImmutableAttribute]
    abstract class BaseCodeParser
    {
      public abstract PostSharp.VisualStudio.Services.Language.TextToken GetLastKeyword (System.String header, int line, int column);
      
      public abstract PostSharp.VisualStudio.Services.Language.TextToken GetMethodName (System.String header, int line, int column);
      
      public abstract PostSharp.VisualStudio.Services.Language.TextToken GetPropertyName (System.String header, int line, int column);
      
      /// <summary>
      /// The only caller shown, OperatorCodeLocator, treats a null result as no match.
      /// </summary>
      public abstract PostSharp.VisualStudio.Services.Language.TextToken GetOperatorKeyword (System.String header, int line, int column);
      
      public abstract PostSharp.VisualStudio.Services.Language.TextToken GetIndexerName (System.String header, int line, int column);
    }
}

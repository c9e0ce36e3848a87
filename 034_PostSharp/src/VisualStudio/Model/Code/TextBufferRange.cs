/*
 * Immutable span on one line of a text buffer, built from raw numbers, from an editor text point
 * plus a length, or from a text token.
 */
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Code
{
  public sealed class TextBufferRange
  {
    public TextBufferRange( int line, int startColumn, int endColumn )
    {
      this.Line = line;
      this.StartColumn = startColumn;
      this.EndColumn = endColumn;
    }

    public TextBufferRange( EnvDTE.TextPoint point, int length )
      : this( point.Line, point.LineCharOffset, point.LineCharOffset + length )
    {
    }

    public TextBufferRange( PostSharp.VisualStudio.Services.Language.TextToken textToken )
      : this( textToken.Line, textToken.StartColumn, textToken.StartColumn + textToken.Text.Length)
    {
    }

    public int Line { get; private set; }

    public int StartColumn { get; private set; }

    public int EndColumn { get; private set; }
  }
}

/*
 * Exports, through MEF, a QuickInfo source provider for text content that returns one shared
 * QuickInfoSource instance for every text buffer.
 */
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.QuickInfo
{
  [Immutable]
  [Export( typeof( IQuickInfoSourceProvider ) )]
  [Name( "PostSharp QuickInfo Source" )]
  [Order( After = "default" )]
  [ContentType( "text" )]
  public class QuickInfoSourceProvider : IQuickInfoSourceProvider
  {
    [Reference] private readonly QuickInfoSource source = new QuickInfoSource();

    public IQuickInfoSource TryCreateQuickInfoSource( ITextBuffer textBuffer )
    {
      // The buffer argument is ignored, so all buffers get the same source object and share its
      // state.
      return this.source;
    }
  }
}

/*
 * Holds one code element shown with its aspect enhancements: its declaration, its position in the
 * text buffer, its full and display names, the aspects applied to it, and nested child elements
 * that form a tree.
 */
using System.Collections.Generic;
using System.ComponentModel;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Code
{
  public class EnhancedCodeElement
  {
    internal EnhancedCodeElement( [Required] DeclarationInfo declarationInfo, TextBufferRange textBufferRange, [Required] string codeFullName, string displayName, IList<IAspectReference> aspects )
    {
      this.Declaration = declarationInfo;
      this.Aspects = aspects;
      this.CodeFullName = codeFullName;
      this.TextBufferRange = textBufferRange;
      // Children starts empty with room for two; this type never adds to it, so callers append the
      // nested elements.
      this.Children = new List<EnhancedCodeElement>( 2 );
      this.DisplayName = displayName;
    }

    public DeclarationInfo Declaration { get; private set; }

    public TextBufferRange TextBufferRange { get; private set; }

    public string CodeFullName { get; private set; }

    public IList<IAspectReference> Aspects { get; private set; }

    public List<EnhancedCodeElement> Children { get; private set; }

    public string DisplayName { get; private set; }
  }
}

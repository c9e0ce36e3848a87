/*
 * Holds one code element's declaration, its range in the text buffer, its full and display names,
 * the aspects applied to it, and a list of child elements. Only the internal constructor sets the
 * properties. Children starts empty with capacity 2 and stays open to additions through its public
 * getter.
 */
using System.Collections.Generic;
using EnvDTE;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model.Aspects;

namespace PostSharp.VisualStudio.Model.Code
{
    public class EnhancedCodeElement
    {
        internal EnhancedCodeElement( [Required] DeclarationInfo declarationInfo, TextBufferRange textBufferRange, [Required] string codeFullName, string displayName, IList<IAspectReference> aspects )
        {
            Declaration = declarationInfo;
            Aspects = aspects;
            CodeFullName = codeFullName;
            TextBufferRange = textBufferRange;
            Children = new List<EnhancedCodeElement>( 2 );
            DisplayName = displayName;
        }

        public DeclarationInfo Declaration { get; private set; }
        public TextBufferRange TextBufferRange { get; private set; }

        public string CodeFullName { get; private set; }
        public IList<IAspectReference> Aspects { get; private set; }
        public List<EnhancedCodeElement> Children { get; private set; }
        public string DisplayName { get; private set; }
    }
}

/*
 * Holds one code element of an editor document as a node in a tree: its declaration, text range,
 * full and display names, the aspect references that apply to it, and its child elements. The
 * constructor is internal and starts Children empty with room for two, so the code that builds the
 * tree adds children afterwards.
 */
using System.Collections.Generic;
using PostSharp.Patterns.Contracts;

namespace PostSharp.VisualStudio.Model.Code
{
    public class EnhancedCodeElement
    {
        internal EnhancedCodeElement([Required] DeclarationInfo declarationInfo, 
                                     TextBufferRange textBufferRange, 
                                     [Required] string codeFullName, 
                                     string displayName, 
                                     IList<Aspects.IAspectReference> aspects)
        {
            Declaration = declarationInfo;
            Aspects = aspects;
            CodeFullName = codeFullName;
            TextBufferRange = textBufferRange;
            Children = new List<EnhancedCodeElement>(2);
            DisplayName = displayName;
        }

        public DeclarationInfo Declaration { get; private set; }

        public TextBufferRange TextBufferRange { get; private set; }

        public string CodeFullName { get; private set; }

        /// <summary>
        /// Stored exactly as passed, with no null check.
        /// </summary>
        public IList<Aspects.IAspectReference> Aspects { get; private set; }

        public List<EnhancedCodeElement> Children { get; private set; }

        public string DisplayName { get; private set; }
    }
}

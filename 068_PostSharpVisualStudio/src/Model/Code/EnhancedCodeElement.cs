/*
 * Pairs a declaration with its place in the text buffer, its full and display names and the aspect
 * references on it, and links such elements into a tree through a child list.
 */
using System.Collections.Generic;
using EnvDTE;
// ReSharper disable once RedundantUsingDirective
using PostSharp.Extensibility;
using PostSharp.Patterns.Contracts;
using PostSharp.VisualStudio.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Code
{
    public class EnhancedCodeElement
    {
        /// <summary>
        /// Only code in this assembly can create one; the aspects list is stored as the same
        /// reference that was passed in.
        /// </summary>
        internal EnhancedCodeElement(
                [NotNull, Required] DeclarationInfo declarationInfo,
                TextBufferRange textBufferRange,
                [NotNull, Required] string codeFullName,
                string displayName,
                IList<IAspectReference> aspects)
        {

            this.Declaration = declarationInfo;
            this.Aspects = aspects;
            this.CodeFullName = codeFullName;
            this.TextBufferRange = textBufferRange;
            // Children starts empty with capacity two; its setter is private, but the list itself
            // can still be appended to from outside.
            this.Children = new List<EnhancedCodeElement>(2);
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

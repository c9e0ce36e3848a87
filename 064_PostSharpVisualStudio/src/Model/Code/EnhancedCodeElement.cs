/*
 * A node in a tree of code elements. It pairs a declaration with its text range, full name,
 * display name and the aspect references that apply to it, and holds nested elements in Children.
 */
using System;
using System.Collections.Generic;
using EnvDTE;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Services.Language;

namespace PostSharp.VisualStudio.Model.Code
{
    public class EnhancedCodeElement
    {
        internal EnhancedCodeElement( DeclarationInfo declarationInfo, TextBufferRange textBufferRange, 

            string codeFullName,  string displayName,  IList<IAspectReference> aspects)
        {
            // A null or empty full name throws ArgumentNullException; the other arguments may be
            // null.
            if ( string.IsNullOrEmpty( codeFullName ) )
            {
                throw new ArgumentNullException("codeFullName");
            }

            Declaration = declarationInfo;

            Aspects = aspects;
            CodeFullName = codeFullName;
            this.TextBufferRange = textBufferRange;
            this.Children = new List<EnhancedCodeElement>(2);
            DisplayName = displayName;
        }

        /// <summary>
        /// Only Declaration has a public setter, so it can be replaced after construction.
        /// </summary>
        public DeclarationInfo Declaration { get; set; }

        public TextBufferRange TextBufferRange { get; private set; }

        public string CodeFullName { get; private set; }

        internal IList<IAspectReference> Aspects { get; private set; }

        public List<EnhancedCodeElement> Children { get; private set; }

        public string DisplayName { get; private set; }
    }
}

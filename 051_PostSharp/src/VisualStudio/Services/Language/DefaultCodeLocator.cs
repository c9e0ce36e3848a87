/*
 * Turns a code element into a text-buffer range that starts at the element's start point for the
 * vsCMPart given at construction and spans as many characters as the element's name.
 */
using EnvDTE;
using PostSharp.VisualStudio.Model.Code;


namespace PostSharp.VisualStudio.Services.Language
{
#pragma warning disable 1591
    class DefaultCodeLocator : ICodeLocator
    {
        private readonly vsCMPart part;

        public DefaultCodeLocator(vsCMPart part)
        {
            this.part = part;
        }
        
#pragma warning restore 1591
        #region Implementation of ICodeLocator

        public TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            return new TextBufferRange(codeElement.GetStartPoint(part), codeElement.Name.Length);
        }

        #endregion
    }
}

using PostSharp.VisualStudio.Model.Code;
using EnvDTE;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Implementation of <see cref="ICodeLocator"/> that uses the <see cref="CodeElement.GetStartPoint"/> method.
    /// </summary>
    internal class DefaultCodeLocator : ICodeLocator
    {
        private readonly vsCMPart part;

        public DefaultCodeLocator( vsCMPart part )
        {
            this.part = part;
        }

        public TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
            return new TextBufferRange(codeElement.GetStartPoint(part), codeElement.Name.Length);
        }
    }
}

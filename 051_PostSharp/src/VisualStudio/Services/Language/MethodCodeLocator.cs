using System;
using EnvDTE;

using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Locate a declaration in a text buffer.
    /// </summary>
    internal class MethodCodeLocator : ICodeLocator
    {
        protected readonly BaseCodeParser parser;

        /// <summary>
        /// Initializes a new <see cref="MethodCodeLocator"/>.
        /// </summary>
        /// <param name="parser"></param>
        public MethodCodeLocator(BaseCodeParser parser)
        {
            this.parser = parser;
        }

        /// <summary>
        /// Locates the declaration of a given <see cref="CodeElement"/> in the text buffer.
        /// </summary>
        /// <param name="codeElement">The <see cref="CodeElement"/>.</param>
        /// <returns>A <see cref="TextBufferRange"/> spanning the declaration or <b>null</b> if the text range
        /// could not be located.</returns>
        public virtual TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            EnvDTE.TextPoint start;
            string header = GetHeader(codeElement, out start);
            if (header == null)
                return null;

            TextToken methodToken = this.parser.GetMethodName(header, start.Line, start.LineCharOffset);

            if (methodToken != null)
            {
                return new TextBufferRange(methodToken);
            }
            else
            {
                return new TextBufferRange(start, codeElement.Name.Length);
            }
        }


        /// <summary>
        /// Gets the start and end points between which the declaration of a <see cref="CodeFunction"/>,
        /// <see cref="CodeProperty"/>, <see cref="CodeProperty2"/>, <see cref="CodeEvent"/>, etc. lies.
        /// </summary>
        /// <param name="codeElement">The <see cref="CodeElement"/>.</param>
        /// <param name="startPoint">Receives the <see cref="EnvDTE.TextPoint"/> where the header starts.</param>
        /// <param name="endPoint">Receives the <see cref="EnvDTE.TextPoint"/> where the body starts.</param>
        protected virtual void GetHeader(CodeElement codeElement, out EnvDTE.TextPoint startPoint, out EnvDTE.TextPoint endPoint)
        {
            try
            {
                startPoint = codeElement.GetStartPoint(vsCMPart.vsCMPartHeader);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // DevStudio throws an exception when the header is in readonly code.
                startPoint = null;
            }

            try
            {
                endPoint = codeElement.GetStartPoint(vsCMPart.vsCMPartBody);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // DevStudio throws an exception when the header is in readonly code.
                endPoint = null;
            }
        }

        /// <summary>
        /// Extracts the text of the declaration of a <see cref="CodeFunction"/>,
        /// <see cref="CodeProperty"/>, <see cref="CodeProperty2"/>, <see cref="CodeEvent"/>, etc.
        /// </summary>
        /// <param name="codeElement">The <see cref="CodeElement"/>.</param>
        /// <param name="startPoint">Receives the <see cref="EnvDTE.TextPoint"/> where the text starts.</param>
        /// <returns>The declaration if the declaration was successfully located, otherwise <b>null</b>.
        /// The string does not contain white-space characters at the end.</returns>
        protected string GetHeader(CodeElement codeElement, out EnvDTE.TextPoint startPoint)
        {
            EnvDTE.TextPoint endPoint;
            this.GetHeader(codeElement, out startPoint, out endPoint);

            if (startPoint == null || endPoint == null)
                return null;
            
            string header = startPoint.CreateEditPoint().GetText(endPoint);
            header = header.TrimEnd(new char[] { ' ', '\t', '\r', '\n' });
            return header;

        }

    }
}

/*
 * Finds the source range of a method's name in the editor. The header text between the header
 * start and the body start is handed to the language's BaseCodeParser. PropertyCodeLocator and
 * AccessorCodeLocator reuse the same steps by overriding how the header bounds are taken.
 */
using System;
using EnvDTE;
using EnvDTE80;
using PostSharp.VisualStudio.Model.Code;
using System.Diagnostics;

namespace PostSharp.VisualStudio.Services.Language
{
    internal class MethodCodeLocator : ICodeLocator
    {
        protected readonly BaseCodeParser parser;
        
        public MethodCodeLocator( BaseCodeParser parser )
        {
            this.parser = parser;
        }       


        /// <summary>
        /// Returns null when the header cannot be read. The parser receives the header's line and
        /// column, so its token positions match the buffer.
        /// </summary>
        public virtual TextBufferRange GetCodeLocation( CodeElement codeElement )
        {
            TextPoint startPoint;
            string header = this.GetHeader(codeElement, out startPoint);
            if (header == null)
                return null;
                       


            TextToken methodNameToken = this.parser.GetMethodName(header, startPoint.Line, startPoint.LineCharOffset);
            if (methodNameToken != null)
                return new TextBufferRange(methodNameToken);

            // as a fallback, we assume that only the simple name is present at the beginning.
            return new TextBufferRange(startPoint, codeElement.Name.Length);
        }

        /// <summary>
        /// The header bounds run from the start of the header part to the start of the body part. A
        /// COM failure on either bound is logged and leaves that point null.
        /// </summary>
        protected virtual void GetHeader(CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint)
        {
            try
            {
                startPoint = codeElement.GetStartPoint(vsCMPart.vsCMPartHeader);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                Trace.TraceError("{0}.GetHeader: cannot get the start point of {1} ({2}).", this.GetType().Name, codeElement.Name, codeElement.Kind);
                startPoint = null;
            }


            try
            {
                endPoint = codeElement.GetStartPoint(vsCMPart.vsCMPartBody);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                Trace.TraceError("{0}.GetHeader: cannot get the end point of {1} ({2}).", this.GetType().Name, codeElement.Name, codeElement.Kind);
                endPoint = null;
            }
        }

        /// <summary>
        /// If either point is null, the whole header is null, although startPoint may still be set
        /// for the caller. Trailing spaces, tabs and line breaks are trimmed from the text.
        /// </summary>
        protected string GetHeader(CodeElement codeElement, out TextPoint startPoint)
        {
            TextPoint endPoint;
            this.GetHeader(codeElement, out startPoint, out endPoint);

            if (startPoint == null || endPoint == null) return null;

            string header = startPoint.CreateEditPoint().GetText(endPoint);
            header = header.TrimEnd(' ', '\t', '\r', '\n');
            return header;
        }

    }
}

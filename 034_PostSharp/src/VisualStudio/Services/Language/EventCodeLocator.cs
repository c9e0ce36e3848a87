/*
 * Finds the text range to highlight for an event declaration. Signature-only events go to a
 * default locator. For other events, the whole declaration including attributes is read and passed
 * to the parser with its start line and column. The parser's header range is used when it finds
 * one.
 */
using System.Runtime.InteropServices;
using EnvDTE;
using EnvDTE80;
using JetBrains.Annotations;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Utilities;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Provides the location of an event. We assume that for an event, either only the signature is declared, or its whole
    /// internals are written (ie. it is not an auto-property).
    /// </summary>
    [Immutable]
    internal class EventCodeLocator : ICodeLocator
    {
        [Reference]
        private readonly BaseCodeParser parser;

        /// <summary>
        /// Used only for events whose adder is null, resolved at their navigate point.
        /// </summary>
        [Child]
        private DefaultCodeLocator defaultCodeLocator = new DefaultCodeLocator(vsCMPart.vsCMPartNavigate);

        public EventCodeLocator(BaseCodeParser parser)
        {
            this.parser = parser;
        }

        public TextBufferRange GetCodeLocation([NotNull] CodeElement codeElement)
        {
            if (((CodeEvent) codeElement).Adder == null)
                return defaultCodeLocator.GetCodeLocation(codeElement);

            EnvDTE.TextPoint startPoint;
            var text = GetText(codeElement, out startPoint);

            // Null when either endpoint could not be read through COM; the caller then gets no
            // location.
            if (text == null)
                return null;

            var locationInHeader = parser.GetPropertyName(text, startPoint.Line, startPoint.LineCharOffset);

            if (locationInHeader != null)
                return new TextBufferRange(locationInHeader);

            // Fallback when the parser finds nothing: the range starts at the element's start
            // point, which includes any attributes, and spans as many characters as the name.
            return new TextBufferRange(startPoint, codeElement.Name.Length);
        }

        /// <summary>
        /// Each endpoint is read on its own, so a COM failure on one is traced and leaves only that
        /// endpoint null.
        /// </summary>
        private void GetText(CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint)
        {
            try
            {
                startPoint = codeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
            }
            catch (COMException)
            {
                Settings.TraceUtility.TraceError("{0}.GetHeader: cannot get the start point of {1} ({2}).", GetType().Name,
                    codeElement.Name, codeElement.Kind);
                startPoint = null;
            }

            try
            {
                endPoint = codeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes);
            }
            catch (COMException)
            {
                Settings.TraceUtility.TraceError("{0}.GetHeader: cannot get the end point of {1} ({2}).", GetType().Name,
                    codeElement.Name, codeElement.Kind);
                endPoint = null;
            }
        }

        private string GetText(CodeElement codeElement, out TextPoint startPoint)
        {
            TextPoint endPoint;
            GetText(codeElement, out startPoint, out endPoint);

            if (startPoint == null || endPoint == null)
                return null;

            // Trailing blanks and line breaks are cut so the text ends at the declaration's last
            // visible character.
            return startPoint.CreateEditPoint().GetText(endPoint).TrimEnd(' ', '\t', '\r', '\n');
        }
    }
}

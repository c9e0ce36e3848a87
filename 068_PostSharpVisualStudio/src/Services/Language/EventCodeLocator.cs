/*
 * Computes the navigation range for an event in the Visual Studio code model. Events with no Adder
 * are handed to a DefaultCodeLocator using the navigate part. Otherwise the GetText overloads read
 * the element's full text, attributes included, and the parser searches it for the name. If
 * nothing matches, the range is the name's length from the element's start point. A missing start
 * or end point makes the result null.
 */
using System;
using System.Collections.Immutable;
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Settings;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class EventCodeLocator : ICodeLocator
    {
        /// <summary>
        /// The parser is marked as a shared reference and is not owned here, unlike the child
        /// default locator below.
        /// </summary>
        [Reference] private readonly BaseCodeParser parser;
        [Child] private DefaultCodeLocator defaultCodeLocator = new DefaultCodeLocator(vsCMPart.vsCMPartNavigate);

        public EventCodeLocator(BaseCodeParser parser)
        {
            this.parser = parser;
        }

        public virtual TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            // Callers must pass a CodeEvent; any other element makes this cast throw.
            var ev = (CodeEvent) codeElement;

            if (ev.Adder == null)
            {
                return this.defaultCodeLocator.GetCodeLocation(codeElement);
            }

            // Standard event declaration with accessors: use the span of the identifier.
            TextPoint documentStart;
            var text = this.GetText(codeElement, out documentStart);
            if (text == null) return null;
            // The parser gets the trimmed text plus the start point's line and column, so a match
            // can carry document coordinates. A null result means no name was found.
            var match = this.parser.GetPropertyName(text, documentStart.Line, documentStart.LineCharOffset);

            if (match != null)
            {
                return new TextBufferRange(match);
            }
            else
            {
                // The range covers Name.Length characters from the whole-with-attributes start
                // point, which precedes any attributes.
                return new TextBufferRange(documentStart, codeElement.Name.Length);
            }
        }


        /// <summary>
        /// Each boundary is fetched independently. A COMException from either is traced and turns
        /// only that point into null, so callers must check both.
        /// </summary>
        private void GetText(CodeElement codeElement, out TextPoint startPoint, out TextPoint endPoint)
        {
            try
            {
                startPoint = codeElement.GetStartPoint(vsCMPart.vsCMPartWholeWithAttributes);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                TraceUtility.TraceError(
                    $"{this.GetType().Name}.GetHeader: cannot get the start point of {codeElement.Name} ({codeElement.Kind}).");
                startPoint = null;
            }

            try
            {
                endPoint = codeElement.GetEndPoint(vsCMPart.vsCMPartWholeWithAttributes);
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                TraceUtility.TraceError(
                    $"{this.GetType().Name}.GetHeader: cannot get the end point of {codeElement.Name} ({codeElement.Kind}).");
                endPoint = null;
            }
        }

        private string GetText(CodeElement codeElement, out TextPoint startPoint)
        {
            TextPoint endPoint;

            this.GetText(codeElement, out startPoint, out endPoint);

            if (startPoint == null || endPoint == null) return null;

            // Only trailing spaces, tabs and line breaks are removed. Leading text is kept, so the
            // string's first character still sits at startPoint.
            var header = startPoint.CreateEditPoint().GetText(endPoint).TrimEnd(' ', '\t', '\r', '\n');
            return header;
        }
    }
}

/*
 * Finds where a code element from the Visual Studio code model sits in its text buffer by handing
 * it to a locator specialised for that kind of element. The constructor builds the child locators,
 * sharing one parser among most of them. GetCodeLocation reads the element's Kind, and for
 * functions also its FunctionKind, then returns whatever range the chosen child locator produces.
 * Any element kind without its own branch falls through to the default locator.
 */
using EnvDTE;
using EnvDTE80;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Model.Projects;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using PostSharp.Patterns.Collections;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.Patterns.Threading;
using TextSpan = Microsoft.VisualStudio.TextManager.Interop.TextSpan;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    internal class CodeLocator : ICodeLocator
    {
        [Child]
        private MethodCodeLocator methodCodeLocator;

        [Child]
        private OperatorCodeLocator operatorCodeLocator;

        [Child]
        private PropertyCodeLocator propertyCodeLocator;

        [Child]
        private EventCodeLocator eventCodeLocator;

        [Child]
        private AccessorCodeLocator accessorCodeLocator;

        [Child]
        private DefaultCodeLocator defaultCodeLocator;

        /// <summary>
        /// The import locator is built here with no arguments, so unlike most siblings it is not
        /// given the parser.
        /// </summary>
        [Child]
        private ImportCodeLocator importCodeLocator = new ImportCodeLocator();

        public CodeLocator(BaseCodeParser parser)
        {
            this.methodCodeLocator = new MethodCodeLocator(parser);
            this.operatorCodeLocator = new OperatorCodeLocator(parser);
            this.propertyCodeLocator = new PropertyCodeLocator(parser);
            this.accessorCodeLocator = new AccessorCodeLocator(parser);
            // The default locator takes no parser; it is configured with the navigate part of the
            // element instead.
            this.defaultCodeLocator = new DefaultCodeLocator(vsCMPart.vsCMPartNavigate);
            this.eventCodeLocator = new EventCodeLocator(parser);
        }

        public TextBufferRange GetCodeLocation(CodeElement codeElement)
        {
            switch (codeElement.Kind)
            {
                case vsCMElement.vsCMElementFunction:
                    // The cast relies on the Kind check above, since function elements are exposed
                    // as CodeFunction.
                    CodeFunction f = (CodeFunction) codeElement;
                    // Operators and property accessors are tested before the plain-method
                    // fallback, so a property getter reported as a function is sent to the
                    // accessor locator rather than the method locator.
                    if (f.FunctionKind == vsCMFunction.vsCMFunctionOperator)
                    {
                        return this.operatorCodeLocator.GetCodeLocation(codeElement);
                    }
                    else if (f.FunctionKind == vsCMFunction.vsCMFunctionPropertyGet ||
                        f.FunctionKind == vsCMFunction.vsCMFunctionPropertySet)
                    {
                        return this.accessorCodeLocator.GetCodeLocation(codeElement);
                    }
                    else
                    {
                        return this.methodCodeLocator.GetCodeLocation(codeElement);
                    }
                case vsCMElement.vsCMElementProperty:
                    return this.propertyCodeLocator.GetCodeLocation(codeElement);
                case vsCMElement.vsCMElementEvent:
                    return this.eventCodeLocator.GetCodeLocation(codeElement);
                case vsCMElement.vsCMElementImportStmt:
                    return this.importCodeLocator.GetCodeLocation(codeElement);
                // Any kind not handled above, such as a class or namespace, is located by the
                // default locator.
                default:
                    return this.defaultCodeLocator.GetCodeLocation(codeElement);
            }
        }
    }
}

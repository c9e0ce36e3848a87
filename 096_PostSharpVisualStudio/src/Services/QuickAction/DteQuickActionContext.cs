/*
 * Holds the Visual Studio code-model objects behind a quick action: the code element, its
 * identifier's range in a text buffer, and the file's code model, each settable only from within
 * the class.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Text;
using PostSharp.Aspects.Internals;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Lightbulb;
using System.Collections.Immutable;
using static EnvDTE.vsCMElement;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    /// <summary>
    /// Being immutable under the PostSharp threading model, these properties can be assigned only
    /// while the instance is being constructed.
    /// </summary>
    [Immutable]
    [HasOnInstanceConstructed]
    internal class DteQuickActionContext : QuickActionContext
    {
        /// <summary>
        /// Marked as a reference, not a child, so the aggregate does not own the object.
        /// </summary>
        [Reference]
        public CodeElement CodeElement { get; private set; }

        [Reference]
        public TextBufferRange CodeElementIdentifierRange { get; private set; }

        [Reference]
        public FileCodeModel FileCodeModel { get; private set; }
    }
}

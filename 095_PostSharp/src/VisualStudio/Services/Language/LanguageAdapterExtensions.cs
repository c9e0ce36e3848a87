/*
 * Looks up the name that a language adapter gives to one specific code element. The adapter walks
 * its elements through a visitor, and the visitor records the name passed alongside the element
 * that is the same object as the target. Each thread keeps its own cached visitor. Assigning the
 * target clears any name left by an earlier call, so the result is null when the adapter never
 * reports that element.
 */
using System;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.ErrorReporting;

namespace PostSharp.VisualStudio.Services.Language
{
    /// <summary>
    /// Define custom extensions to <see cref="ILanguageAdapter"/>.
    /// </summary>
    public static class LanguageAdapterExtensions
    {
        /// <summary>
        /// A ThreadStatic field starts as null on every thread, so the null check below creates one
        /// visitor per thread. Threads then never share the visitor's mutable state.
        /// </summary>
        [ThreadStatic]
        private static NameVisitor nameVisitor;

        /// <summary>
        /// Gets the declaration info corresponding
        /// to a given <see cref="CodeElement"/>.
        /// </summary>
        public static string GetDeclarationInfoName(this ILanguageAdapter languageAdapter, CodeElement codeElement)
        {
            if (codeElement == null)
            {
                return null;
            }

            if (LanguageAdapterExtensions.nameVisitor == null)
            {
                LanguageAdapterExtensions.nameVisitor = new NameVisitor();

            }

            // This assignment also clears CodeElementName, so a name found in a previous lookup on
            // this thread cannot leak into this one.
            nameVisitor.CodeElement = codeElement;
            languageAdapter.VisitCodeElement(codeElement, nameVisitor);
            return nameVisitor.CodeElementName;
        }

        [ThreadAffine]
        private sealed class NameVisitor : ICodeElementVisitor
        {
            /// <summary>
            /// Gets or sets the code element for which we
            /// want the name.
            /// </summary>
            public CodeElement CodeElement
            {
                get { return this.codeElement; }
                set
                {
                    this.codeElement = value;
                    this.CodeElementName = null;
                }
            }

            [Reference]
            private CodeElement codeElement;

            /// <summary>
            /// Gets an encoded name of the code element.
            /// </summary>
            public string CodeElementName { get; private set; }


            public bool VisitCodeElement(string codeElementName, CodeElement codeElement, string semantic, ICodeLocator codeLocator)
            {
                // The match is by object identity, not Equals. A different object that describes
                // the same declaration does not match.
                if (ReferenceEquals(this.CodeElement, codeElement))
                {
                    this.CodeElementName = codeElementName;
                    // Returning false after a match tells the adapter that no more elements are
                    // needed. Every other element returns true so the walk goes on.
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Hidden elements never supply a name here. They are always skipped, and the walk
            /// continues.
            /// </summary>
            public bool VisitHiddenCodeElement(string codeElementName, string parentCodeElementName, CodeElement parentCodeElement, ICodeLocator parentCodeLocator,
                string semantic, string codeElementDisplayName)
            {
                return true;
            }
        }
    }
}

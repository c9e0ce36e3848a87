/*
 * Finds the name that a language adapter gives a particular code element. It walks the adapter's
 * elements with a visitor that compares each one to the target and records its name. Each thread
 * keeps one cached visitor, which is reset and pointed at the target before every walk.
 */
using System;
using EnvDTE;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Language
{
    public static class LanguageAdapterExtensions
    {
        /// <summary>
        /// ThreadStatic gives each thread its own visitor, so calls on different threads never
        /// share the mutable target or result.
        /// </summary>
        [ThreadStatic]
        // ReSharper disable once InconsistentNaming
        private static NameVisitor nameVisitor;

        public static string GetDeclarationInfoName( this ILanguageAdapter languageAdapter, CodeElement codeElement )
        {
            // A null element gets a null name without any walk.
            if (codeElement == null)
            {
                return null;
            }

            if (nameVisitor == null)
            {
                nameVisitor = new NameVisitor();
            }

            // Clearing first stops a name found by an earlier call from being returned when this
            // walk finds nothing.
            nameVisitor.Reset();
            nameVisitor.CodeElement = codeElement;
            languageAdapter.VisitCodeElement( codeElement, nameVisitor );

            // If the walk never reaches the target, this returns null.
            return nameVisitor.CodeElementName;
        }

        [ThreadAffine]
        private sealed class NameVisitor : ICodeElementVisitor
        {
            [Reference]
            public CodeElement CodeElement { get; set; }

            public string CodeElementName { get; private set; }

            public void Reset()
            {
                this.CodeElementName = null;
            }

            public bool VisitCodeElement( string codeElementName, CodeElement codeElement, string semantic, ICodeLocator codeLocator )
            {
                // Elements are compared by reference; on a match the name is recorded and false is
                // returned, otherwise true.
                if (CodeElement == codeElement)
                {
                    this.CodeElementName = codeElementName;
                    return false;
                }
                else
                {
                    return true;
                }
            }

            public bool VisitHiddenCodeElement( string codeElementName, string parentCodeElementName,
                                                CodeElement parentCodeElement, ICodeLocator parentCodeLocator, string semantic, string codeElementDisplayName )
            {
                // Hidden elements never set a name, so a target reached only this way yields null.
                return true;
            }
        }
    }
}

/*
 * Visitor callbacks; a hidden element has no CodeElement of its own, so it arrives with its
 * parent, the parent's locator and a display name.
 */
using EnvDTE;

namespace PostSharp.VisualStudio.Services.Language;

public interface ICodeElementVisitor
{
    bool VisitCodeElement(string? codeElementName, CodeElement codeElement, string semantic, ICodeLocator codeLocator);
    bool VisitHiddenCodeElement(string codeElementName, string? parentCodeElementName, CodeElement? parentCodeElement, ICodeLocator parentCodeLocator, string semantic,
        string codeElementDisplayName);
}

/*
 * Rule that also reports a diagnostic with severity, id, title and message format;
 * GetMessageArguments yields the context's arguments, which may be null.
 */
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.Services.QuickAction;

public interface IQuickActionDiagnostic : IQuickActionRule
{
    SeverityType Severity { get; }

    string Id { get; }

    string Title { get; }

    string MessageFormat { get; }
    
    object?[] GetMessageArguments(QuickActionContext context);
}

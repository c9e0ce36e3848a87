/*
 * Declares an empty view model for assistant items, marked immutable and aggregatable, with no
 * members of its own.
 */
using System.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Package.View.Assistant
{
    [Immutable]
    [Aggregatable]
    public class AssistantItemViewModel
    {

    }
}

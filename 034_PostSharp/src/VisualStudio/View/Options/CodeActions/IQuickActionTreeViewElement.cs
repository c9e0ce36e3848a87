/*
 * Tree view element exposing only a Description string.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Options.CodeActions;

internal interface IQuickActionTreeViewElement
{
    string Description { get; }

}

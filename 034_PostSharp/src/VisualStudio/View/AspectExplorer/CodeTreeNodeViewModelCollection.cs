/*
 * Keys child nodes by their Name rather than their Id, so lookups in Children go by display name.
 */
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    internal sealed class CodeTreeNodeViewModelCollection : AdvisableKeyedCollection<string, CodeTreeNodeViewModel>
    {
        protected override string GetKeyForItem(CodeTreeNodeViewModel item) => item.Name;
    }
}

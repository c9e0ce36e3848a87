using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Configuration;

namespace PostSharp.VisualStudio.View.AspectExplorer
{
    /// <summary>
    /// Root object of the code model presented in the <see cref="AspectExplorerWindow"/>.
    /// This object is a bridge between the model (<see cref="CodeModel"/>) and the editing window.
    /// </summary>
    [NotifyPropertyChanged, ThreadAffine]
    internal sealed class CodeTreeViewModel
    {
        /// <summary>
        /// Gets root of the model.
        /// </summary>
        [Reference]
        public CodeTreeNodeViewModel Root { get; set; }

        [Reference]
        public CodeTreeNodeViewModel SelectedNode { get; set; }

        [Reference]
        public CodeTreeNodeComparer CodeTreeNodeComparer { get; private set; }

        public CodeSortOrder SortOrder { get; set; } = CodeSortOrder.ByObjectType;

        public CodeGrouping Grouping { get; set; }

        public int Height { get; set; }

        public int MaxVisibleNodeCount => this.Height / 22;
    }
}

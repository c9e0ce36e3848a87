using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.QuickActions;

namespace PostSharp.VisualStudio.View.SmartTags
{
    // Necessary because in VS versions 2015 and higher the only constructor for ISmartTagAction is implemented by the intellisense layer and it just calls base(). But view models are serializable and that's a problem in versions prior to 2019. 
    [Immutable]
    [Aggregatable]
    internal sealed class PsSmartTagAction : ISmartTagAction
    {
        [Reference]
        private readonly QuickActionInstanceViewModel action;

        public PsSmartTagAction( [NotNull] QuickActionInstanceViewModel action )
        {
            this.action = action;
        }

        public ReadOnlyCollection<SmartTagActionSet> ActionSets => null;

        public ImageSource Icon => this.action.Icon;

        public string DisplayText => this.action.Title;

        public bool IsEnabled => this.action.IsEnabled;

        public void Invoke() => this.action.Invoke(CancellationToken.None);
    }
}

using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Aspects;

namespace PostSharp.VisualStudio.v10
{
    [Export( typeof( IQuickInfoSourceProvider ) )]
    [Name( "PostSharp QuickInfo Source" )]
    [Order( After = "default" )]
    [Order( After = "ReSharperQuickInfo" )]
    [ContentType( "text" )]
    public class QuickInfoSourceProvider : IQuickInfoSourceProvider
    {
        /// <summary>
        /// Set by MEF composition. Each created source gets this provider and can reach the broker
        /// through it.
        /// </summary>
        [Import]
        public IQuickInfoBroker QuickInfoBroker { get; set; }

        /// <summary>
        /// The text buffer is not used. Each call creates a new QuickInfoSource from the global
        /// service provider and this provider.
        /// </summary>
        [ExceptionHandler]
        public IQuickInfoSource TryCreateQuickInfoSource( ITextBuffer textBuffer )
        {
            return new QuickInfoSource(
                GlobalServiceProvider.ServiceProvider,
                this );
        }
    }
}

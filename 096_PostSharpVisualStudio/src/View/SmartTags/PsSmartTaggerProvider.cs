/*
 * Supplies editor smart taggers (and is declared for error tags) for text views, unless a package
 * with a fixed GUID is installed. The constructor reads the smart tag broker and the host's
 * default composition service once. CreateSmartTagger then hands both to each PsSmartTagger it
 * builds.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

// ReSharper disable RedundantUsingDirective

namespace PostSharp.VisualStudio.View.SmartTags
{
    /// <summary>
    /// Constructs providers for smart tags, which are errors and warnings about exception
    /// handling best practices.
    /// </summary>
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("text")]
    [Order(Before = "default")]
    [TagType(typeof(SmartTag))]
    [TagType(typeof(ErrorTag))]
    [Immutable]
    // ReSharper disable once RedundantExtendsListEntry
    internal class PsSmartTaggerProvider : IViewTaggerProvider
    {
        /// <summary>
        /// Set once in the constructor; while true, CreateSmartTagger returns null for every view.
        /// </summary>
        private readonly bool disabled;

        [Reference]
        private readonly ISmartTagBroker smartTagBroker;

        /// <summary>
        /// Gets the composition service.
        /// </summary>
        [Reference]
        private readonly System.ComponentModel.Composition.ICompositionService defaultCompositionService;

        [ImportingConstructor]
        protected PsSmartTaggerProvider( IIdeService ideService, SVsServiceProvider serviceProvider,
                                         ISmartTagBroker smartTagBroker )
        {
            this.smartTagBroker = smartTagBroker;

            // The package is checked only at construction, so installing or removing it later does
            // not change this instance.
            this.disabled = ideService.IsPackageInstalled( new Guid( "fc8d0600-8f16-4a89-a49c-a4f6c38b216a" ) );
            
            // Casts the SComponentModel service to IComponentModel, so a null service would throw
            // here.
            this.defaultCompositionService =
                ( (IComponentModel) ( serviceProvider.GetService( typeof(SComponentModel) ) ) ).DefaultCompositionService;
        }

        private ITagger<SmartTag> CreateSmartTagger( ITextView textView, ITextBuffer buffer )
        {
            if ( this.disabled || buffer == null || textView == null )
                return null;

            // Only the view's own top-level buffer gets a tagger; any other buffer passed with the
            // same view gets null.
            if ( buffer == textView.TextBuffer )
            {
                return new PsSmartTagger( buffer, textView, this.defaultCompositionService, this.smartTagBroker );
            }
            else
            {
                return null;
            }
        }
    }
}

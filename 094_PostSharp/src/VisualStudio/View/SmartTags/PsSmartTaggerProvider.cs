/*
 * Provides smart taggers for C# editor views through MEF. The constructor captures the smart-tag
 * broker, the default composition service and a flag that is set when a particular package is
 * installed. CreateTagger then filters requests by that flag, by the buffer's content type and by
 * the requested tag type before handing off to CreateSmartTagger, which builds a PsSmartTagger
 * only for the view's own text buffer. Every rejected request returns null, which leaves the
 * buffer without a tagger from this provider.
 */
namespace PostSharp.VisualStudio.View.SmartTags
{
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
    using PostSharp.Patterns.Diagnostics;
    using PostSharp.Settings;

    [Immutable]
    [TagType(typeof(SmartTag))]
    [Order(Before = "default")]
    [ContentType("text")]
    [Export(typeof(IViewTaggerProvider))]
    internal class PsSmartTaggerProvider : IViewTaggerProvider
    {
        [Reference] private readonly ISmartTagBroker smartTagBroker;
        /// <summary>
        /// Computed once at construction, so installing or removing the package later has no effect
        /// on this instance.
        /// </summary>
        private readonly bool disabled;
        [Reference] private readonly ICompositionService defaultCompositionService;

        [ImportingConstructor]
        public PsSmartTaggerProvider(IIdeService ideService, SVsServiceProvider serviceProvider, ISmartTagBroker smartTagBroker)
        {
            this.smartTagBroker = smartTagBroker;
            this.disabled = ideService.IsPackageInstalled(new Guid("fc8d0600-8f16-4a89-a49c-a4f6c38b216a"));
            // Taken from the global component model, it is passed to every PsSmartTagger this
            // provider creates.
            this.defaultCompositionService = ((IComponentModel)serviceProvider.GetService(typeof(SComponentModel))).DefaultCompositionService;
        }

        private ITagger<SmartTag> CreateSmartTagger(ITextView textView, ITextBuffer buffer)
        {
            if (buffer == null || textView == null)
                return null;

            // Try to create the tagger only for the view text buffer because it is sufficient for C#.
            // Otherwise we would get an error when trying to get the type of the secondary buffers that have no content 
            // (and C# tagger is register for all text buffers and not just for C# buffers).
            return buffer == textView.TextBuffer ? new PsSmartTagger(buffer, textView, this.defaultCompositionService, this.smartTagBroker) : null;
        }

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            if (this.disabled)
            {
                return null;
            }

            // Checked before the name comparison below, which would otherwise dereference a null
            // content type or type name.
            if (buffer.ContentType == null || buffer.ContentType.TypeName == null)
            {
                TraceUtility.TraceInformation( "ContentType of current buffer cannot be determined.");
                return null;
            }

            // The comparison is ordinal and case-sensitive, so only the exact name "CSharp"
            // passes.
            if (!buffer.ContentType.TypeName.Equals("CSharp", StringComparison.Ordinal))
            {
                TraceUtility.TraceInformation("ContentType {0} is not supported.", buffer.ContentType.TypeName);
                return null;
            }

            if (typeof(T) == typeof(SmartTag))
                return (ITagger<T>)this.CreateSmartTagger(textView, buffer);

            return null;
        }
    }
}

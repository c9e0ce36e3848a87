/*
 * Supplies the editor with smart-tag taggers for C# text views. The constructor keeps the smart
 * tag broker, takes the default composition service from the shell's component model, and decides
 * once whether to stay disabled based on whether a package with a fixed GUID is installed.
 * CreateTagger checks that flag, the buffer's content type and the requested tag type, then hands
 * off to CreateSmartTagger, which builds a PsSmartTagger only for the view's own buffer.
 */
#region Using Directives

using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using PostSharp.HQ;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

#endregion

namespace PostSharp.VisualStudio.Package.View.SmartTags
{
    [TagType(typeof(SmartTag))]
    [TagType(typeof(ErrorTag))]
    [Export(typeof(IViewTaggerProvider))]
    [ContentType("text")]
    [Order(Before = "default")]
    [Immutable]
    internal class PsSmartTaggerProvider : IViewTaggerProvider
    {
        [Reference]
        private readonly ISmartTagBroker smartTagBroker;
        /// <summary>
        /// Computed once in the constructor; when true, CreateTagger returns null for every
        /// request.
        /// </summary>
        private readonly bool disabled;
        [Reference]
        private readonly ICompositionService defaultCompositionService;

        [ImportingConstructor]
        public PsSmartTaggerProvider(IIdeService ideService, SVsServiceProvider serviceProvider, ISmartTagBroker smartTagBroker)
        {
            this.smartTagBroker = smartTagBroker;
            this.disabled = ideService.IsPackageInstalled(new Guid("fc8d0600-8f16-4a89-a49c-a4f6c38b216a"));
            // Reaches the component model through the shell service provider so each PsSmartTagger
            // gets its default composition service.
            this.defaultCompositionService = ((IComponentModel)((IServiceProvider)serviceProvider).GetService(typeof(SComponentModel))).DefaultCompositionService;
        }

        private ITagger<SmartTag> CreateSmartTagger(ITextView textView, ITextBuffer buffer)
        {
            if (buffer == null || textView == null)
                return null;

            // Only the view's own buffer gets a tagger; any other buffer passed for the same view
            // yields null.
            if (buffer == textView.TextBuffer)
            {
                return new PsSmartTagger(buffer, textView, this.defaultCompositionService, this.smartTagBroker);

            }

            return null;
        }

        public ITagger<T> CreateTagger<T>(ITextView textView, ITextBuffer buffer) where T : ITag
        {
            try
            {
                if (this.disabled)
                {
                    return null;
                }

                if (buffer.ContentType == null || buffer.ContentType.TypeName == null)
                {
                    TraceUtility.TraceInformation("ContentType of current buffer cannot be determined.");
                    return null;
                }

                // Ordinal comparison, so "csharp" or any other casing is rejected.
                if ( !buffer.ContentType.TypeName.Equals("CSharp", StringComparison.Ordinal))
                {
                    TraceUtility.TraceInformation("ContentType {0} is not supported.", buffer.ContentType.TypeName);
                    return null;
                }

                // ErrorTag is declared as a tag type, but requests for it fall through to null.
                if (typeof(T) == typeof(SmartTag))
                {
                    // The cast goes through object because ITagger<SmartTag> cannot be converted
                    // to ITagger<T> directly.
                    return (ITagger<T>)(object)this.CreateSmartTagger(textView, buffer);
                }

                return null;
            }
            catch ( Exception ) 
            {
                throw;
            }
        }
    }
}

using System;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Locator;

namespace PostSharp.VisualStudio.View.Markers
{
    // 022's provider has no constructor; 034's marker layer creates it for a document (new EnhancedSpanProvider(document))
    // and 034's parsing service takes the document, not the view (022's call was mended to pass it). The parsing
    // service is the one the package's service repository gives, as the import would set it; the quiet periods are
    // the half second the other editor timers of the package wait.
    internal sealed partial class EnhancedSpanProvider
    {
        private readonly PsDocumentInfo document;

        public EnhancedSpanProvider( PsDocumentInfo document )
            : this( document, (ICodeParsingService) OwnServiceRepository.RunTimeInstance.GetService( typeof(ICodeParsingService) ) )
        {
        }

        public EnhancedSpanProvider( PsDocumentInfo document, ICodeParsingService codeParsingService )
        {
            this.document = document;
            this.view = document.WpfTextView.Value;
            this.CodeParsingService = codeParsingService;
            this.layoutChangedTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 0.5 ) );
            this.bufferChangedTimer = new QuietPeriodTimer( TimeSpan.FromSeconds( 0.5 ) );

            // What [AsyncInitializedObjectAspect] does once the instance is constructed.
            this.BeginInitialize();
        }
    }
}

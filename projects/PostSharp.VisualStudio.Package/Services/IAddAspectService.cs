using System.Threading;
using System.Threading.Tasks;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.Services
{
    /// <summary>
    /// The "add aspect" command of the editor, for the declaration at the caret of a document. Declared in no part:
    /// written from its implementation (034's <c>AddAspectService</c>).
    /// </summary>
    internal interface IAddAspectService
    {
        bool CanAddAspectToCaretPosition( PsDocumentInfo documentInfo );

        Task<QuickActionContext> CreateQuickActionContextAsync( PsDocumentInfo documentInfo, QuickActionEvaluationCache cache, CancellationToken cancellationToken );

        Task AddAspectToCaretPositionAsync( PsDocumentInfo documentInfo, CancellationToken cancellationToken );
    }
}

using PostSharp.VisualStudio.Model.Code;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Language;

public interface IGoToDeclarationService
{
    Task<bool> GoToDeclarationAsync(DeclarationInfo declaration, CancellationToken cancellationToken);

    Task<bool> IsGoToDeclarationAvailableAsync(DeclarationInfo declaration, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a value indicating whether the specified <see cref="DeclarationInfo"/> refers to a valid
    /// source code location that can be navigated to by this service.
    /// </summary>
    bool IsGoToDeclarationAvailable(DeclarationInfo declaration);
}

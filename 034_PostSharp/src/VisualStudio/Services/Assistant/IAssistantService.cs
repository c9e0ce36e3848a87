/*
 * Opens the assistant tool window for given AssistantContent and closes it; only the close call's
 * token is optional.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Assistant;

public interface IAssistantService
{
    Task OpenAssistToolWindowAsync(AssistantContent assistantContent, CancellationToken cancellationToken);

    Task CloseAssistToolWindowAsync(CancellationToken cancellationToken = default);
}

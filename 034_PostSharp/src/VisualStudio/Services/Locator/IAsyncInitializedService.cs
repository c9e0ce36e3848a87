/*
 * Lets callers await a service's asynchronous initialization, optionally cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Locator;

public interface IAsyncInitializedService
{
    Task WhenInitializedAsync(CancellationToken cancellationToken = default);
}

/*
 * System service that answers whether the current process runs inside a container.
 */
namespace PostSharp.Platform;

public interface IContainerDetectionService : ISystemService
{
    bool IsRunningInContainer();
}

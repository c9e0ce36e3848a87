/*
 * Internal task states numbered zero to two, with Queued as the default.
 */
namespace NuGet.Protocol.Plugins
{
    internal enum TaskState
    {
        Queued = 0,
        Executing = 1,
        Completed = 2
    }
}

/*
 * Internal plugin states, explicitly numbered from Started at zero to Disposed at four.
 */
namespace NuGet.Protocol.Plugins
{
    internal enum PluginState
    {
        Started = 0,
        Idle = 1,
        Exited = 2,
        Disposing = 3,
        Disposed = 4
    }
}

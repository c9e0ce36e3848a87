/*
 * An actor that is dispatcher-aware and thread-aware, exposing its actor dispatcher.
 */
namespace PostSharp.Patterns.Threading
{
    public interface IActor : IDispatcherObject, IThreadAware
    {
        IActorDispatcher Dispatcher { get; }
    }
}

/*
 * A concurrency controller for actors that also exposes the actor dispatcher.
 */
namespace PostSharp.Patterns.Threading
{
    public interface IActorController : IConcurrencyController, IDispatcherObject
    {
        IActorDispatcher Dispatcher { get; }
    }
}

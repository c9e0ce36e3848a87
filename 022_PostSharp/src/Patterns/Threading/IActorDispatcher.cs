/*
 * A dispatcher for actors, adding an Initialize step to IDispatcher.
 */
namespace PostSharp.Patterns.Threading
{
    public interface IActorDispatcher : IDispatcher
    {
        void Initialize();
    }
}

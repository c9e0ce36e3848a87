/*
 * When to act on a location access; Never is 0, the default.
 */
namespace PostSharp.Patterns.Caching
{
    public enum LocationInterceptionBehavior
    {
        Never = 0,
        BeforeInvocation = 1,
        AfterInvocation = 2,
    }
}

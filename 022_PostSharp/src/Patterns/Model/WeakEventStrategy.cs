/*
 * Default and AlwaysWeak share the value 0, so the default strategy is weak.
 */
namespace PostSharp.Patterns.Model
{
    public enum WeakEventStrategy
    {
        Default = 0,
        AlwaysWeak = 0,
        AlwaysStrong = 1
    }
}

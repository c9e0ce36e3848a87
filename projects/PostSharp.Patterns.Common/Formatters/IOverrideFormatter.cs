namespace PostSharp.Patterns.Formatters
{
    /// <summary>
    /// Marks a formatter that stands for a value regardless of its type (e.g. hidden or <c>out</c> values), so that
    /// it is not replaced by the formatter of the value's type.
    /// </summary>
    public interface IOverrideFormatter : IFormatter
    {
    }
}

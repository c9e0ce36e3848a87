/*
 * A formatter that can produce a variant configured with given formatting options.
 */
namespace PostSharp.Patterns.Formatters
{
    public interface IOptionAwareFormatter : IFormatter
    {
        IOptionAwareFormatter WithOptions( FormattingOptions options );
    }
}

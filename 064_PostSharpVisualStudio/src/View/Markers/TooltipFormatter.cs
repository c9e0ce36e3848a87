/*
 * An empty sealed class that declares no members, state or behavior.
 */
namespace PostSharp.VisualStudio.View.Markers
{
    public sealed class TooltipFormatter
    {
    }
}

/*
 * Declares TooltipFormatter as a sealed class with no members or behavior.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using System.Windows;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.View.Markers
{
    public sealed class TooltipFormatter
    {
    }
}

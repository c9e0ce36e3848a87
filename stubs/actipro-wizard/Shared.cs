// Stands in for Actipro's shared WPF controls (ActiproSoftware.Windows.Controls; commercial, not served): the
// animated expander, as a plain expander.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition( "http://schemas.actiprosoftware.com/winfx/xaml/shared", "ActiproSoftware.Windows.Controls" )]

namespace ActiproSoftware.Windows.Controls
{
    public class AnimatedExpander : Expander
    {
    }
}

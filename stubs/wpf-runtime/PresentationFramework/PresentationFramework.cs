// Stands in for WPF's PresentationFramework assembly at run time on Mono, which has no WPF: the types (and the few
// members) that the settings window program and its views name in the code that runs without a window (the command
// line's usage, /report under the user's reporting choice, the view models), so that Mono can load and compile that
// code. Nothing here draws or shows anything: a dialog is never shown and reports no choice (ShowDialog gives false).
// The programs are compiled against the real reference assemblies; this assembly is only put beside them by the tests.
namespace System.Windows
{
    public class FrameworkElement { }

    public class Window : System.Windows.Controls.ContentControl
    {
        public string Title { get; set; }

        public bool? DialogResult { get; set; }

        public bool? ShowDialog() => false;

        public void Show() { }

        public void Close() { }
    }

    public class Application { }
}

namespace System.Windows.Controls
{
    public class Control : System.Windows.FrameworkElement { }

    public class ContentControl : Control { }

    public class UserControl : ContentControl { }

    public class TextBlock { }

    public class Button { }

    public class RadioButton : System.Windows.Controls.Primitives.ToggleButton { }
}

namespace System.Windows.Controls.Primitives
{
    public class ToggleButton : System.Windows.Controls.ContentControl
    {
        public bool? IsChecked { get; set; }
    }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector { }
}

namespace System.Windows.Documents
{
    public class Hyperlink { }
}

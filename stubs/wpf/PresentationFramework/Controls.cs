// Stands in for WPF's PresentationFramework (not on Mono): the window and control classes that a program's entry
// point and view models name (window classes built on them, their named parts), so that its console commands run;
// they hold their properties and do nothing else (no window opens; a dialog is never shown and reports no choice:
// ShowDialog gives false); and the validation rule base, whose rules compute without a window.
namespace System.Windows
{
    public partial class FrameworkElement : UIElement
    {
        public object DataContext { get; set; }

        public object ToolTip { get; set; }
    }

    public class Window : Controls.ContentControl
    {
        public string Title { get; set; }

        public bool ShowInTaskbar { get; set; }

        public Window Owner { get; set; }

        public bool? DialogResult { get; set; }

        public bool? ShowDialog() => false;

        public void Show()
        {
        }

        public void Close()
        {
        }
    }

    // The IDE SDK's thread helper takes the main thread from the application's dispatcher: the dispatcher of the
    // thread that created the application (Mono's dispatcher object finds it, WPF's creates it).
    public partial class Application : Threading.DispatcherObject
    {
        public Application()
        {
            Current ??= this;
            _ = Threading.Dispatcher.CurrentDispatcher;
        }

        public static Application Current { get; private set; }
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
    }

    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl
    {
    }

    public class ItemsControl : Control
    {
    }

    public class Button : ContentControl
    {
    }

    public class CheckBox : Primitives.ToggleButton
    {
    }

    public class RadioButton : Primitives.ToggleButton
    {
    }

    public class TextBox : Control
    {
        public string Text { get; set; }
    }

    public partial class Panel : FrameworkElement
    {
    }

    public partial class StackPanel : Panel
    {
    }

    public class WrapPanel : Panel
    {
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ToggleButton : ContentControl
    {
        public bool? IsChecked { get; set; }
    }
}

namespace System.Windows.Documents
{
    public class FlowDocument
    {
    }
}

namespace System.Windows.Markup
{
    public interface IStyleConnector
    {
    }
}

namespace System.Windows.Controls
{
    public abstract class ValidationRule
    {
        public abstract ValidationResult Validate( object value, Globalization.CultureInfo cultureInfo );
    }

    public class ValidationResult
    {
        public ValidationResult( bool isValid, object errorContent )
        {
            this.IsValid = isValid;
            this.ErrorContent = errorContent;
        }

        public bool IsValid { get; }

        public object ErrorContent { get; }

        public static ValidationResult ValidResult { get; } = new ValidationResult( true, null );
    }
}

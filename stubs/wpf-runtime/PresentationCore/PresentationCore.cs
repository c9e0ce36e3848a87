// Stands in for WPF's PresentationCore assembly at run time on Mono, which has no WPF: the types that the settings
// views' view models hold in their fields (visibility of their links, images), so that Mono can load them. Nothing
// here draws anything. The programs are compiled against the real reference assemblies; this assembly is only put
// beside them by the tests.
namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }

    public class UIElement { }
}

namespace System.Windows.Media
{
    public abstract class ImageSource { }
}

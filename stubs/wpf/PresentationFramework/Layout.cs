// Stands in for WPF's PresentationFramework (not on Mono): the panels, images, borders and text properties that the
// IDE extension's tooltip content builds, as plain objects holding their children and values, with no layout or
// rendering. Attached values (a panel's dock) are kept by the dependency-object base (Mono's WindowsBase).
using System.Collections;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Media;

namespace System.Windows
{
    public enum HorizontalAlignment
    {
        Left,
        Center,
        Right,
        Stretch
    }

    public enum VerticalAlignment
    {
        Top,
        Center,
        Bottom,
        Stretch
    }

    public partial class FrameworkElement
    {
        public Thickness Margin { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }
    }
}

namespace System.Windows.Controls
{
    public enum Orientation
    {
        Horizontal,
        Vertical
    }

    public enum Dock
    {
        Left,
        Top,
        Right,
        Bottom
    }

    public class UIElementCollection : IEnumerable
    {
        private readonly List<UIElement> items = new List<UIElement>();

        /// <summary>
        /// This accepts null and an element that already has a parent, both of which WPF rejects
        /// with an exception. It returns the element's position in the list.
        /// </summary>
        public virtual int Add( UIElement element )
        {
            this.items.Add( element );
            return this.items.Count - 1;
        }

        public IEnumerator GetEnumerator() => this.items.GetEnumerator();
    }

    public partial class Panel
    {
        public UIElementCollection Children { get; } = new UIElementCollection();
    }

    public partial class StackPanel
    {
        public Orientation Orientation { get; set; } = Orientation.Vertical;
    }

    public class DockPanel : Panel
    {
        public static readonly DependencyProperty DockProperty = DependencyProperty.RegisterAttached( "Dock", typeof(Dock), typeof(DockPanel) );
    }

    public class Decorator : FrameworkElement
    {
    }

    public class Border : Decorator
    {
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }

        public Stretch Stretch { get; set; }
    }

    public partial class TextBlock
    {
        public string Text { get; set; }

        public FontFamily FontFamily { get; set; }

        public double FontSize { get; set; }

        public Brush Background { get; set; }

        public Thickness Padding { get; set; }
    }
}

namespace System.Windows.Documents
{
    public abstract partial class TextElement
    {
        public FontWeight FontWeight { get; set; }
    }

    public class Italic : Span
    {
        public Italic( Inline childInline ) : base( childInline )
        {
        }
    }
}

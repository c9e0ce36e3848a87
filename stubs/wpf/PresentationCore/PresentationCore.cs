// Stands in for WPF's PresentationCore (not on Mono): brushes, images, routed events, the element base and the text
// enumerations, as plain values with no rendering.
namespace System.Windows.Media
{
    public abstract class Brush
    {
    }

    public sealed partial class SolidColorBrush : Brush
    {
        public SolidColorBrush( string name )
        {
            this.Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// This gives the brush's name, such as "Black", or the colour's "#AARRGGBB" for a brush
        /// made from a colour. WPF's SolidColorBrush always gives the colour.
        /// </summary>
        public override string ToString() => this.Name;
    }

    public abstract class ImageSource
    {
    }

    public static class Brushes
    {
        public static SolidColorBrush Black { get; } = new SolidColorBrush( "Black" );

        public static SolidColorBrush DarkOrange { get; } = new SolidColorBrush( "DarkOrange" );

        public static SolidColorBrush Gray { get; } = new SolidColorBrush( "Gray" );

        public static SolidColorBrush Red { get; } = new SolidColorBrush( "Red" );

        public static SolidColorBrush White { get; } = new SolidColorBrush( "White" );
    }
}

namespace System.Windows
{
    public enum Visibility
    {
        Visible,
        Hidden,
        Collapsed
    }

    public enum TextWrapping
    {
        WrapWithOverflow,
        NoWrap,
        Wrap
    }

    public enum TextTrimming
    {
        None,
        CharacterEllipsis,
        WordEllipsis
    }

    public class RoutedEventArgs : EventArgs
    {
        public bool Handled { get; set; }

        public object OriginalSource { get; set; }
    }

    public delegate void RoutedEventHandler( object sender, RoutedEventArgs e );

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public bool IsEnabled { get; set; } = true;
    }
}

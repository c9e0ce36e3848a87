// Stands in for WPF's PresentationCore (not on Mono): the font, colour and image values that the IDE extension's
// tooltip content sets on its text blocks, as plain values with no rendering.
namespace System.Windows
{
    public struct FontWeight
    {
        internal FontWeight( int weight )
        {
            this.Weight = weight;
        }

        internal int Weight { get; }
    }

    public static class FontWeights
    {
        public static FontWeight Bold => new FontWeight( 700 );
    }
}

namespace System.Windows.Media
{
    public class FontFamily
    {
        public FontFamily( string familyName )
        {
            this.Source = familyName;
        }

        public string Source { get; }
    }

    public struct Color
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color FromArgb( byte a, byte r, byte g, byte b ) => new Color { A = a, R = r, G = g, B = b };

        public override string ToString() => $"#{this.A:X2}{this.R:X2}{this.G:X2}{this.B:X2}";
    }

    public sealed partial class SolidColorBrush
    {
        public SolidColorBrush( Color color )
        {
            this.Color = color;
            this.Name = color.ToString();
        }

        public Color Color { get; }
    }

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage( Uri uriSource )
        {
            this.UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
    }
}

// Stands in for WPF's PresentationFramework (not on Mono): text blocks and their inlines (runs, spans, hyperlinks)
// as plain objects holding their text, foreground and handlers, with no layout or rendering.
using System.Collections;
using System.Collections.Generic;
using System.Windows.Documents;
using System.Windows.Media;

namespace System.Windows
{
    public struct Thickness
    {
        public Thickness( double left, double top, double right, double bottom )
        {
            this.Left = left;
            this.Top = top;
            this.Right = right;
            this.Bottom = bottom;
        }

        public double Left { get; set; }

        public double Top { get; set; }

        public double Right { get; set; }

        public double Bottom { get; set; }
    }

    public class FrameworkContentElement
    {
        public object ToolTip { get; set; }
    }

    public static class SystemColors
    {
        /// <summary>
        /// This is a named brush with no colour, where WPF's brush carries the system's grey-text
        /// colour.
        /// </summary>
        public static SolidColorBrush GrayTextBrush { get; } = new SolidColorBrush( "GrayText" );
    }
}

namespace System.Windows.Documents
{
    public abstract partial class TextElement : FrameworkContentElement
    {
        public Brush Foreground { get; set; }
    }

    public abstract class Inline : TextElement
    {
    }

    public class Run : Inline
    {
        public Run()
        {
        }

        public Run( string text )
        {
            this.Text = text;
        }

        public string Text { get; set; }
    }

    public class Span : Inline
    {
        public Span()
        {
        }

        public Span( Inline childInline )
        {
            if ( childInline != null )
            {
                this.Inlines.Add( childInline );
            }
        }

        public InlineCollection Inlines { get; } = new InlineCollection();
    }

    public class Hyperlink : Span
    {
        public Hyperlink()
        {
        }

        public Hyperlink( Inline childInline ) : base( childInline )
        {
        }

        public event RoutedEventHandler Click;

        /// <summary>
        /// What a click on the link does: raises <see cref="Click"/>.
        /// </summary>
        public void DoClick() => this.Click?.Invoke( this, new RoutedEventArgs { OriginalSource = this } );
    }

    public class TextElementCollection<TextElementType> : IEnumerable<TextElementType>
        where TextElementType : TextElement
    {
        private readonly List<TextElementType> items = new List<TextElementType>();

        public int Count => this.items.Count;

        /// <summary>
        /// This adds any item, null included, where WPF throws ArgumentNullException for null.
        /// </summary>
        public void Add( TextElementType item ) => this.items.Add( item );

        public void AddRange( IEnumerable range )
        {
            foreach ( TextElementType item in range )
            {
                this.items.Add( item );
            }
        }

        public IEnumerator<TextElementType> GetEnumerator() => this.items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.items.GetEnumerator();
    }

    public class InlineCollection : TextElementCollection<Inline>
    {
        public void Add( string text ) => this.Add( new Run( text ) );
    }
}

namespace System.Windows.Controls
{
    public partial class TextBlock : FrameworkElement
    {
        public TextBlock()
        {
        }

        public TextBlock( Inline inline )
        {
            // A null inline is added as it is, where WPF's constructor throws
            // ArgumentNullException.
            this.Inlines.Add( inline );
        }

        public InlineCollection Inlines { get; } = new InlineCollection();

        public Brush Foreground { get; set; }

        public TextWrapping TextWrapping { get; set; }

        public TextTrimming TextTrimming { get; set; }
    }
}

/*
 * Wraps one XML element as a bindable list entry whose read state is stored in a shared Learn root
 * model. The constructor copies the child element texts, subscribes to the root and loads the read
 * flag. Any later change to the flag, the opacity or any root property runs one routine that
 * recomputes the height, tooltip and title brush, then tells bindings that every property changed.
 */
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.ComponentModel;
using Microsoft.VisualStudio.Shell;
using PostSharp.VisualStudio.View.ToolWindows.Learn;

namespace PostSharp.VisualStudio.View.ToolWindows.Assist
{
  internal class AssistItemModelView : INotifyPropertyChanged
  {
    private readonly string uniqueId;
    private bool isRead;
    private readonly Learn.RootModelView root;

    public event PropertyChangedEventHandler PropertyChanged;

    public string Title { get; private set; }

    public string Author { get; private set; }

    public string Subtitle { get; private set; }

    public string Url { get; private set; }

    public double Height { get; private set; }

    private double opacity = 1;

    public Brush TitleBrush { get; private set; }

    public AssistItemModelView( Learn.RootModelView root, XmlElement source )
    {
      this.root = root;
      root.PropertyChanged += OnRootPropertyChanged;
      this.uniqueId = source.GetElementString( "UniqueId" );
      this.Title = source.GetElementString( "Title" );
      this.Author = source.GetElementString( "Author" );
      this.Subtitle = source.GetElementString( "Subtitle" );
      this.Url = source.GetElementString( "Url" );
      // The flag starts false, so a false result hits the setter's early return and writes
      // nothing; a true result is written back to the root.
      this.IsRead = root.IsItemRead( this.uniqueId );

      // Needed even when IsRead stayed false, so that height, tooltip and brush are never left
      // unset.
      this.OnPropertyChanged();
    }

    private void OnRootPropertyChanged( object sender, PropertyChangedEventArgs e )
    {
      this.OnPropertyChanged();
    }

    private void OnPropertyChanged()
    {
      // NaN makes WPF size the row to its content. A read item collapses to zero unless the root
      // shows all items: read with ShowAllItems false gives 0, read with it true gives NaN.
      this.Height = this.isRead && !this.root.ShowAllItems ? 0 : double.NaN;

      this.CheckBoxToolTip = this.isRead ? "Mark as unread" : "Mark as read";

      this.TitleBrush = this.isRead ? Brushes.Gray : (Brush) Application.Current.Resources[VsBrushes.PanelHyperlinkKey];

      if ( this.PropertyChanged != null )
        this.PropertyChanged( this, new PropertyChangedEventArgs( null ) );
    }

    public bool IsRead
    {
      get => this.isRead;
      set
      {
        if ( this.isRead == value )
          return;

        this.isRead = value;

        this.root.SetItemRead( this.uniqueId, value );
        this.OnPropertyChanged();
      }
    }

    public string CheckBoxToolTip { get; set; }

    public double Opacity
    {
      get => this.opacity;
      set
      {
        this.opacity = value;
        this.OnPropertyChanged();
      }
    }
  }
}

using System.Collections.Generic;
using PostSharp.Settings.Wizard;
using PostSharp.VisualStudio.Services.QuickAction;

namespace PostSharp.VisualStudio.View.Dialogs.Multicast
{
    // Constructors of the multicast pages, which 034 lost (the process creates them with its controller and the
    // options they edit).

    public partial class MulticastTypePage
    {
        public MulticastTypePage( IWizardController controller, MulticastOptions options ) : base( controller )
        {
            this.InitializeComponent();
        }
    }

    public partial class MulticastNamespacePage
    {
        // The process shows this page when the context's namespace has parents: the choices are the namespace and
        // each of its parents (the one checked becomes the target namespace).
        public MulticastNamespacePage( IWizardController controller, MulticastOptions options ) : base( controller )
        {
            this.options = options;
            this.InitializeComponent();
            this.NextButtonEnabled = false;

            var namespaces = new List<string>();
            var name = options.ContextNamespace ?? "";

            for ( var dot = name.IndexOf( '.' ); dot > 0; dot = name.IndexOf( '.', dot + 1 ) )
            {
                namespaces.Add( name.Substring( 0, dot ) );
            }

            namespaces.Add( name );
            this.items.ItemsSource = namespaces;
        }
    }
}

/*
 * Handles Next on the done page by closing the wizard through its controller.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace PostSharp.Settings.Wizard.Progress
{
    /// <summary>
    /// Interaction logic for DonePage.xaml
    /// </summary>
    public partial class DonePage
    {
        public override async Task OnNextAsync()
        {
            // Without a controller the wizard cannot be closed, so Next fails with an exception
            // instead of doing nothing.
            if ( this.Controller != null )
            {
                await this.Controller.CloseAsync( true );
            }
            else
            {
                throw new InvalidOperationException( "The wizard part has no controller and cannot handle next step." );
            }
        }
    }
}

using System.Windows.Forms;
using System.Windows.Forms.Integration;
using PostSharp.Settings.CompiledImages;

namespace PostSharp.VisualStudio.View.Options
{
    /// <summary>
    /// The control of the Compiled Images options page. In no part (068's and 095's pages create it); written from the
    /// page base that calls it and from 034's page, which shows the same settings control (095's
    /// <see cref="CompiledImagesControl"/>): the user's settings read when the page is created, the installed images
    /// when it is activated, the choice saved on apply.
    /// </summary>
    public class CompiledImagesOptionsControl : OptionsControl
    {
        private readonly CompiledImagesControl control = new CompiledImagesControl();

        public CompiledImagesOptionsControl()
        {
            this.Controls.Add( new ElementHost { Dock = DockStyle.Fill, Child = this.control } );
        }

        internal override void Initialize()
        {
            this.control.ReloadUserSettings();
        }

        internal override void OnActivated()
        {
            this.control.ReloadInstalledImages();
        }

        internal override void OnApply()
        {
            this.control.SaveProperties();
        }
    }
}

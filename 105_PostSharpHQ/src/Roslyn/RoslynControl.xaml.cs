/*
 * User control for the Roslyn option: it binds to itself and exposes AskInstall as a pass-through
 * to the stored user setting.
 */
using System.IO;
using System.Windows.Controls;
using PostSharp.Sdk.User;

namespace PostSharp.HQ.Roslyn
{
    /// <summary>
    /// Interaction logic for RoslynControl.xaml
    /// </summary>
    public partial class RoslynControl : UserControl
    {
        public RoslynControl()
        {
            // The HQ executable path is registered only when that file sits beside the assembly
            // that contains CompiledImagesControl.
            string usagePath = Path.Combine( Path.GetDirectoryName(typeof(CompiledImages.CompiledImagesControl).Assembly.Location), "PostSharp.HQ.v3.0.exe");
            if (File.Exists(usagePath))
            {
                UserSettings.SetPostSharpHqPath(usagePath);
            }

            this.DataContext = this;
            this.InitializeComponent();
        }

        public bool AskInstall
        {
            get { return UserSettings.AskInstallRoslyn; }
            set { UserSettings.AskInstallRoslyn = value; }
        }
    }
}

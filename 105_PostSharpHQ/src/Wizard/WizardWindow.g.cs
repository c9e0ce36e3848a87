namespace PostSharp.HQ.Wizard {
    using System;
    using System.Windows;
    using System.Windows.Media.Imaging;
    using PostSharp.Patterns.Threading;
    
    
    /// <summary>
    /// WizardWindow
    /// </summary>
    [ThreadAffine]
    public partial class WizardWindow : System.Windows.Window {
        
        public WizardWindow() {
            this.InitializeComponent();
            if ((System.Environment.OSVersion.Version.Major >= 6)) {
                this.Icon = BitmapFrame.Create(new Uri("pack://application:,,,/PostSharp.HQ.v3.0;component/Resources/PostSharp.ico", UriKind.Absolute));
            }
        }
    }
}

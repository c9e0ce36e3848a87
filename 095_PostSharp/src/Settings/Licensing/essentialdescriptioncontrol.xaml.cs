using System.Windows.Controls;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings.Licensing
{
    /// <summary>
    /// Interaction logic for EssentialDescriptionControl.xaml
    /// </summary>
    // ReSharper disable once PartialTypeWithSinglePart
    [ThreadAffine]
    public partial class EssentialDescriptionControl : UserControl
    {
        public EssentialDescriptionControl()
        {
            InitializeComponent();
        }
    }
}

/*
 * Exposes one shared resource dictionary whose entries are loaded from the paired XAML markup by
 * InitializeComponent when the single instance is built.
 */
using PostSharp.Patterns.Threading;
using System.Windows;

namespace PostSharp.VisualStudio.Resources
{
    [ThreadAffine]
    partial class XamlResources : ResourceDictionary
    {
        public static readonly XamlResources Instance = new XamlResources();

        private XamlResources()
        {
            InitializeComponent();
        }
    }
}

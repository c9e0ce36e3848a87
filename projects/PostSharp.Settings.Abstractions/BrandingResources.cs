using System.Windows.Media;

namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// The logo and icon of a product family, shown by the wizard windows and the licence pages.
    /// </summary>
    public abstract class BrandingResources
    {
        public abstract ImageSource Logo { get; }

        public abstract ImageSource Icon { get; }
    }
}

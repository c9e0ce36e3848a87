/*
 * Re-exposes thirteen resource keys from Microsoft.VisualStudio.Shell.VsBrushes as static
 * properties of a class in this assembly's own namespace. Each getter reads the matching key from
 * the Visual Studio class on every access and returns it unchanged, typed as object. WPF's
 * x:Static markup extension can bind to static properties as well as fields, so XAML can use these
 * names.
 */
namespace PostSharp.VisualStudio.ForwardedXaml.Shell
{
    /// <summary>
    /// Adding a brush means adding one more pass-through property whose name and source match.
    /// Nothing here caches or converts the key.
    /// </summary>
    public class VsBrushes
    {
        public static object CommandBarGradientBeginKey
        {
            // The key is only an identifier for a theme resource; resolving it to an actual brush
            // is left to WPF resource lookup.
            get { return Microsoft.VisualStudio.Shell.VsBrushes.CommandBarGradientBeginKey; }
        }

        public static object CommandBarTextActiveKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextActiveKey; }
        }

        public static object GridLineKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.GridLineKey; }
        }

        public static object PanelGradientKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.PanelGradientKey; }
        }

        public static object PanelHyperlinkKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.PanelHyperlinkKey; }
        }

        public static object PanelTextKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.PanelTextKey; }
        }

        public static object ToolWindowBackgroundKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.ToolWindowBackgroundKey; }
        }

        public static object ToolWindowTextKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.ToolWindowTextKey; }
        }

        public static object GridHeadingBackgroundKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.GridHeadingBackgroundKey; }
        }

        public static object GridHeadingTextKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.GridHeadingTextKey; }
        }

        public static object HighlightKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.HighlightKey; }
        }

        public static object HighlightTextKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.HighlightTextKey; }
        }

        public static object ScrollBarBackgroundKey
        {
            get { return Microsoft.VisualStudio.Shell.VsBrushes.ScrollBarBackgroundKey; }
        }
    }
}

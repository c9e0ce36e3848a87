/*
 * Re-exposes a fixed set of Visual Studio shell theme brush resource keys under this namespace;
 * each static property forwards to the property of the same name on
 * Microsoft.VisualStudio.Shell.VsBrushes.
 */
using System.Windows;
using PostSharp.Constraints;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.ForwardedXaml.Shell
{
    /// <summary>
    /// The class has no instance members, so only its static getters are of use.
    /// </summary>
    public class VsBrushes
    {
        /// <summary>
        /// Each expression-bodied getter reads the shell key on every access instead of caching it,
        /// and returns a resource key for looking up a brush, not the brush itself.
        /// </summary>
        public static object CommandBarGradientBeginKey => Microsoft.VisualStudio.Shell.VsBrushes.CommandBarGradientBeginKey;

        public static object CommandBarTextActiveKey => Microsoft.VisualStudio.Shell.VsBrushes.CommandBarTextActiveKey;

        public static object GridLineKey => Microsoft.VisualStudio.Shell.VsBrushes.GridLineKey;

        public static object PanelGradientKey => Microsoft.VisualStudio.Shell.VsBrushes.PanelGradientKey;

        public static object PanelHyperlinkKey => Microsoft.VisualStudio.Shell.VsBrushes.PanelHyperlinkKey;

        public static object PanelTextKey => Microsoft.VisualStudio.Shell.VsBrushes.PanelTextKey;

        public static object ToolWindowBackgroundKey => Microsoft.VisualStudio.Shell.VsBrushes.ToolWindowBackgroundKey;

        public static object ToolWindowTextKey => Microsoft.VisualStudio.Shell.VsBrushes.ToolWindowTextKey;

        public static object GridHeadingBackgroundKey => Microsoft.VisualStudio.Shell.VsBrushes.GridHeadingBackgroundKey;

        public static object GridHeadingTextKey => Microsoft.VisualStudio.Shell.VsBrushes.GridHeadingTextKey;

        public static object HighlightKey => Microsoft.VisualStudio.Shell.VsBrushes.HighlightKey;

        public static object HighlightTextKey => Microsoft.VisualStudio.Shell.VsBrushes.HighlightTextKey;

        public static object ScrollBarBackgroundKey => Microsoft.VisualStudio.Shell.VsBrushes.ScrollBarBackgroundKey;
    }
}

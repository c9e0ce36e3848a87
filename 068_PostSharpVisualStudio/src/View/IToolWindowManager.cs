using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.View
{
    /// <summary>
    /// A service responsible for showing tool windows.
    /// </summary>
    public interface IToolWindowManager
    {
        /// <summary>
        /// Shows a tool window of a given type.
        /// </summary>
        T ShowFloatingToolWindow<T>() where T : ToolWindowPane;

        /// <summary>
        /// Hides a tool window of a given type.
        /// </summary>
        T HideToolWindow<T>() where T : ToolWindowPane;

        /// <summary>
        /// Shows a tool window of a given type.
        /// </summary>
        T ShowToolWindow<T>() where T : ToolWindowPane;
    }
}

namespace PostSharp.VisualStudio.ForwardedXaml.PlatformUI
{
    /// <summary>
    /// Base class for all dialog windows hosted via <see cref="DialogWindow"/>. Provides convenience
    /// properties and methods sufficient to run a modal dialog.
    /// </summary>
    public class DialogWindow : Microsoft.VisualStudio.PlatformUI.DialogWindow
    {
        public DialogWindow() { }
    }
}

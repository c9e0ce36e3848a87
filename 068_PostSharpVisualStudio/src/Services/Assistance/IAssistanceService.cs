/*
 * Declares one operation: opening the assist tool window to show the given assistance content.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.Services.Assistance
{
    public interface IAssistanceService
    {
        void OpenAssistToolWindow( AssistanceContent assistanceContent );
    }
}

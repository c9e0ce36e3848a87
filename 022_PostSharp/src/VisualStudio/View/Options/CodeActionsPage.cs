/*
 * Shows a CodeActionsControl as a Visual Studio options page and has it commit its checkbox
 * changes when the page is applied.
 */
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.Options.CodeActions;
using System.Runtime.InteropServices;
using System.Windows.Controls;

namespace PostSharp.VisualStudio.View.Options
{
    [ComVisible( true )]
    [Guid( "C325F70A-AF29-4DC0-ADF2-908178F53B32" )]
    [ThreadAffine]
    class CodeActionsPage : WpfBasedOptionsPage
    {
        public const string Name = "Code Actions";

        /// <summary>
        /// The cast holds because the base Child getter builds the control from CreateWpfControl
        /// below.
        /// </summary>
        public CodeActionsControl TypedChild => (CodeActionsControl) this.Child;

        protected override UserControl CreateWpfControl => new CodeActionsControl();

        protected override void OnApply()
        {
            this.TypedChild.ApplyCheckboxChanges();
        }
    }
}

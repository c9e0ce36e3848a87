/*
 * Visual Studio tool window titled "Learn PostSharp" that hosts a LearnControl as its content; the
 * GUID attribute identifies the window type to the shell.
 */
using System;
using System.Windows.Forms;
using Microsoft.VisualStudio.Shell;

namespace PostSharp.VisualStudio.View.ToolWindows.Learn
{
    [System.Runtime.InteropServices.Guid("F1B92321-62C1-4A26-BCDD-07A6B7546B61")]
    public class LearnToolWindow : ToolWindowPane
    {
        LearnControl control;

        public LearnToolWindow()
            : base( null )
        {
            BitmapResourceID = 301;
            BitmapIndex = 0;
            Caption = "Learn PostSharp";

            control = new LearnControl();
        }

        public override IWin32Window Window
        {
            get { return control; }
        }

        /// <summary>
        /// The hosted control is disposed only on explicit disposal, after the base. The field is
        /// then set to null so a second call does nothing.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            base.Dispose(disposing);

            if ( disposing && control != null )
            {
                control.Dispose();
                control = null;
            }
        }
    }



}

using System;
using System.Windows.Forms;

namespace PostSharp.DiagnosticConsole
{
    // The entry point, missing from part 055: opens the main form.
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run( new MainForm() );
        }
    }
}

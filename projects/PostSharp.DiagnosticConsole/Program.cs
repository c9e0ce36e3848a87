using System;
using System.Windows.Forms;

namespace PostSharp.DiagnosticConsole
{
    // Entry point of the diagnostic console (part 055 has the form only).
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run( new MainForm() );
        }
    }
}

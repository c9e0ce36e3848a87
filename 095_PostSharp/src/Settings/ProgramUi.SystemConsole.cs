/*
 * Opens a Windows console for the life of an instance unless quiet is set: construction calls
 * AllocConsole, and Dispose waits for a keypress, then calls FreeConsole.
 */
namespace PostSharp.Settings
{
    using global::System;
    using global::System.Runtime.InteropServices;
    using PostSharp.Patterns.Threading;
    
    public partial class ProgramUi
    {

        [ThreadAffine]
        private class SystemConsole : IDisposable
        {
            private readonly bool quiet;
            /// <summary>
            /// Per-instance counter, so each new non-quiet instance starts at zero and calls
            /// AllocConsole.
            /// </summary>
            private int usingCount;

            [DllImport("kernel32.dll")]
            private static extern bool FreeConsole();

            [DllImport("kernel32.dll")]
            private static extern bool AllocConsole();

            public SystemConsole(bool quiet)
            {
                this.quiet = quiet;

                if (this.quiet)
                    return;

                if (this.usingCount == 0)
                {
                    AllocConsole();
                }

                this.usingCount++;
            }

            public void Dispose()
            {
                if (this.quiet)
                    return;

                this.usingCount--;

                if (this.usingCount == 0)
                {
                    // Pausing before FreeConsole lets the user read the output before the console
                    // goes away.
                    Console.WriteLine("Press any key to continue.");
                    Console.ReadKey();
                    FreeConsole();
                }
            }
        }

    }
}

/*
 * Opens a Win32 console for the first live instance and frees it, after a keypress, when the last
 * one is disposed; a static count shared by all instances tracks the nesting, and quiet mode skips
 * both steps.
 */
using System;
using System.Runtime.InteropServices;

namespace PostSharp.HQ
{
    internal class SystemConsole : IDisposable
    {
        private static int usingCount;

        [DllImport( "kernel32.dll" )]
        internal static extern bool FreeConsole();

        [DllImport( "kernel32.dll" )]
        private static extern bool AllocConsole();

        public SystemConsole()
        {
            if (Program.quiet)
                return;

            if (usingCount == 0)
                AllocConsole();

            usingCount++;
        }

        public void Dispose()
        {
            if ( Program.quiet )
                return;

            // Skipped in quiet mode to mirror the constructor, which never incremented the count
            // there.
            usingCount--;

            if (usingCount ==0)
            {
                Console.WriteLine("Press any key to continue.");
                Console.ReadKey();
                FreeConsole();
            }
        }
    }
}

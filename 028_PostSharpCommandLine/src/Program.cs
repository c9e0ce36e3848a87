/*
 * Runs the command-line tool with the given arguments.
 */
using System;
using PostSharp.Hosting;

namespace PostSharp.CommandLine
{
    public static class Program
    {
        [LoaderOptimization( LoaderOptimization.SingleDomain ) ]
        public static int Main( string [] args )
        {
            ConsoleProgram prog = new ConsoleProgram(args);
            // Execute is called through the PostSharp.Hosting.Program type, and its result becomes
            // the process exit code.
            return (int) ((PostSharp.Hosting.Program) prog).Execute();
        }
    }
}

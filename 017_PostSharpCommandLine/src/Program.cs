/*
 * Command-line entry point that passes the arguments to a ConsoleProgram and runs it.
 */
using System;

using PostSharp.Hosting;

namespace PostSharp.CommandLine
{
    public static class Program
    {
        [System.LoaderOptimization( LoaderOptimization.SingleDomain )]
        public static int Main(string[] args)
        {
            // The cast turns Execute's result into the process exit code.
            return (int) new ConsoleProgram(args).Execute();
        }
    }
}

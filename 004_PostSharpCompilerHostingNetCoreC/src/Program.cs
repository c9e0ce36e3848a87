/*
 * Builds the program from the current directory and arguments. Returns 10 when setup fails,
 * otherwise Run's exit code.
 */
using System;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    class Program
    {
        public static int Main(string[] args)
        {
            var program = CliProgram.Create(Environment.CurrentDirectory, args);
            if (program == null)
                return 10;

            return program.Run();
        }
    }
}

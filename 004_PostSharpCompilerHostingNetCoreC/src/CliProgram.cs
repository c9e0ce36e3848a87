/*
 * Reads the response file named by the first argument (written as "@path.rsp") and checks that its
 * parsed data holds every required value. It then builds a C# compile step and a PostSharp step
 * from that data. Run executes the compiler first and the PostSharp step only when the compiler
 * exits with zero. Both steps share one cancellation source, which Ctrl+C triggers. Create must
 * succeed before Run; any validation failure writes an error to standard error and yields null.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    class CliProgram
    {
        const string name = "PostSharp .NET Core CLI";

        CsCompiler csCompiler;
        PostSharpCompiler postSharpCompiler;

        CancellationTokenSource cancellationTokenSource;

        public static CliProgram Create(string projectDirectory, string[] arguments)
        {
            if (arguments.Length < 1)
            {
                Console.Error.WriteLine("Error: {0}: Not enough arguments. RSP expected as a first argument.", name);
                return null;
            }

            var rsp = arguments[0];
            if (!(rsp.StartsWith("@") && rsp.EndsWith(".rsp")))
            {
                Console.Error.WriteLine("Error: {0}: RSP expected as a first argument.", name);
                return null;
            }

            var rspPath = rsp.Substring(1);
            if (!File.Exists(rspPath))
            {
                Console.Error.WriteLine("Error: {0}: RSP does not exist at \"{1}\".", name, rspPath);
                return null;
            }

            var rspData = RspData.Parse(rspPath);

            var nullProperties = rspData.GetNullProperties();
            if (nullProperties.Length > 0)
            {
                Console.Error.WriteLine("Error: {0}: Missing data in RSP: {1}", name,
                    nullProperties.Aggregate((string) null, (a, d) => a == null ? d : $"{a}, {d}"));
                return null;
            }

            var program = new CliProgram();

            program.csCompiler = new CsCompiler(projectDirectory, rspPath);

            // Returns null when the configuration files contain errors, so the whole setup fails.
            program.postSharpCompiler = PostSharpCompiler.Create(projectDirectory, rspData);
            if (program.postSharpCompiler == null)
                return null;

            return program;
        }

        public int Run()
        {
            if (postSharpCompiler.AttachCli)
            {
                // The debugger is launched before anything else, so both compile steps can be
                // debugged.
                System.Diagnostics.Debugger.Launch();
            }

            if (postSharpCompiler.BuildDisabled)
            {
                // A disabled framework counts as success with exit code 0, and neither compiler is
                // started.
                Console.WriteLine("info : Build disabled for framework {0}.", postSharpCompiler.TargetFrameworkMoniker);
                return 0;
            }

            try
            {
                cancellationTokenSource = new CancellationTokenSource();

                // Ctrl+C cancels the shared token; CsCompiler turns that into killing its child
                // process.
                Console.CancelKeyPress += Console_CancelKeyPress;

                var result = csCompiler.Run(cancellationTokenSource.Token);
                // A non-zero compiler exit code is returned unchanged, so PostSharp never runs on
                // output that failed to compile.
                if (result != 0)
                    return result;


                result = postSharpCompiler.Run(cancellationTokenSource.Token);

                return result;
            }
            finally
            {
                cancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Signals both steps through the token that Run created.
        /// </summary>
        void Console_CancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            cancellationTokenSource.Cancel();
        }
    }
}

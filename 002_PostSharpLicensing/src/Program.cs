/*
 * A command-line tool that reads its first argument case-insensitively and either shows the
 * installed user license, starts an evaluation period, or registers a license string through
 * UserLicenseManager, returning exit code 1 only when arguments are missing.
 */
using System;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Licensing
{
    internal class Program
    {
        static void Usage()
        {
            Console.WriteLine(@"
PostSharp.Licensing.exe Display
PostSharp.Licensing.exe StartEvaluation
PostSharp.Licensing.exe Register {License}
");
        }

        static int Main( string[] args )
        {
            // With no command at all, usage is printed and the process exits with 1.
            if (args.Length == 0)
            {
                Usage();
                return 1;
            }

            // An unrecognized command matches no case, prints nothing and still reaches the return
            // of 0.
            switch(args[0].ToLowerInvariant())
            {
                case "display":
                    Display();
                    break;

                case "startevaluation":
                    StartEvaluation();
                    break;

                case "register":
                    // Register needs the license as the second argument; any further arguments are
                    // ignored.
                    if ( args.Length < 2 )
                    {
                        Usage();
                        return 1;
                    }

                    UserLicenseManager.RegisterLicense( args[1], false );
                    break;

            }

            // Display and StartEvaluation report their failures only as console text, so they also
            // end with 0.
            return 0;
        }

        private static void Display()
        {
            // Current.UserLicense is read only after Initialize succeeds; StartEvaluation makes no
            // such call first.
            if ( !UserLicenseManager.Initialize( null ) )
            {
                Console.WriteLine("Cannot initialize the license manager.");
                return;
            }

            License license = UserLicenseManager.Current.UserLicense;
            if (license == null)
            {
                Console.WriteLine("No license installed.");
                return;
            }

            Console.WriteLine( license.ToString() );
        }

        private static void StartEvaluation()
        {
            License license = UserLicenseManager.TryOpenEvaluationMode( true, false );
            if ( license == null )
            {
                Console.WriteLine( "Cannot open evaluation mode." );
                return;
            }

            Console.WriteLine( "Evaluation period ends on {0}.", license.ValidTo );
        }
    }
}

/*
 * Parses setup command-line arguments into a frozen object. Parse needs /setup as the first token,
 * then walks the rest through one enumerator that it shares with ParseLicense, so a license option
 * can consume the next token as its value. An unknown token, a repeated license option or a
 * missing license value clears IsValid, and nothing sets it back to true.
 */
using System;
using System.Collections.Generic;
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
    [Freezable]
    public sealed partial class SetupCommandLineArguments
    {
        public bool Wait { get; private set; }

        public bool IsValid { get; private set; }

        public SetupComponents Components { get; private set; }

        public string LicenseString { get; private set; }

        public bool RequiresElevation { get; private set; }

        public static SetupCommandLineArguments Parse(string[] args)
        {
            SetupCommandLineArguments arguments = new SetupCommandLineArguments();

            using (IEnumerator<string> enumerator = ((IEnumerable<string>) args).GetEnumerator())
            {
                if (enumerator.MoveNext() && enumerator.Current.Equals("/setup", StringComparison.OrdinalIgnoreCase))
                {
                    // Vsix is always included once /setup is seen; the later options only add
                    // flags.
                    arguments.IsValid = true;
                    arguments.Components = SetupComponents.Vsix;

                    while (enumerator.MoveNext())
                    {
                        // Lower-casing makes option matching case-insensitive, so /WAIT also sets
                        // Wait.
                        switch (enumerator.Current.ToLowerInvariant())
                        {
                            case "/license":
                                ParseLicense(arguments, enumerator, SetupComponents.License);
                                break;
                            case "/license-all":
                                arguments.RequiresElevation = true;
                                ParseLicense(arguments, enumerator, SetupComponents.LicenseAll);
                                break;
                            case "/ceip":
                                arguments.Components |= SetupComponents.Ceip;
                                break;
                            case "/wait":
                                arguments.Wait = true;
                                break;
                            // Accepted, but changes nothing in the result.
                            case "/quiet":
                                break;
                            default:
                                arguments.IsValid = false;
                                break;
                        }
                    }
                }
                else
                {
                    arguments.IsValid = false;
                }
            }

            // Freezing blocks any further change to the properties once parsing is done.
            Post.Cast<SetupCommandLineArguments, IFreezable>(arguments).Freeze();
            return arguments;
        }

        private static void ParseLicense(SetupCommandLineArguments arguments, IEnumerator<string> enumerator,
                                         SetupComponents component)
        {
            // two /license arguments
            if (arguments.Components.HasFlag(SetupComponents.License) ||
                arguments.Components.HasFlag(SetupComponents.LicenseAll))
            {
                // The check runs before the flag is added, so a second /license or /license-all
                // invalidates the result.
                arguments.IsValid = false;
            }

            arguments.Components |= component;

            // The next token is taken as the license value whatever it is, so "/license /wait"
            // stores "/wait" as the license string and the wait option is never seen.
            if (!enumerator.MoveNext())
            {
                arguments.IsValid = false;
            }
            else
            {
                arguments.LicenseString = enumerator.Current;
            }
        }
    }
}

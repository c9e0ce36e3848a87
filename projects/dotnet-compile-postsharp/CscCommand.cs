/*
 * Builds the argument string for `dotnet exec`, which runs the SDK's csc.dll on a translated copy
 * of a response file. GetArguments rewrites the file line by line through Translate and drops the
 * lines that map to null. GetCscPath asks `dotnet --version` which SDK to use and builds the
 * compiler path under the dotnet root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PostSharp.Compiler.Hosting.NetCoreCli
{
    /// <summary>
    /// The C# compiler run that stands for the CLI's former <c>compile-csc</c> verb, which today's SDKs no longer have:
    /// the SDK's own csc.dll, with the response file translated from the verb's <c>--name:value</c> options to csc's
    /// <c>/name:value</c> options.
    /// </summary>
    internal static class CscCommand
    {
        public static string GetArguments( string rsp, string workingDirectory, params string[] suppressedWarnings )
        {
            // The copy is written beside the original with ".csc" appended: "obj/app.rsp" becomes
            // "obj/app.rsp.csc". Any earlier copy is overwritten.
            var translatedRsp = rsp + ".csc";
            File.WriteAllLines( translatedRsp, File.ReadAllLines( rsp ).Select( Translate ).Where( l => l != null ) );

            // {"CS1701","CS1702"} gives "/nowarn:CS1701;CS1702 ". The trailing space separates it
            // from the response file. No warnings gives "".
            var nowarn = suppressedWarnings.Length > 0 ? $"/nowarn:{string.Join( ";", suppressedWarnings )} " : "";

            // A library unless the response file asks for an entry point (a later /target: wins).
            return $"exec \"{GetCscPath( workingDirectory )}\" /noconfig /nologo /target:library {nowarn}@\"{translatedRsp}\"";
        }

        private static string Translate( string line )
        {
            if ( string.IsNullOrWhiteSpace( line ) )
            {
                // Null lines are removed by the Where in GetArguments.
                return null;
            }

            if ( !line.StartsWith( "--", StringComparison.Ordinal ) )
            {
                // A source file.
                return Quote( line.Trim() );
            }

            // Only the first colon splits: "--reference:C:\lib\a.dll" gives name "reference" and
            // value "C:\lib\a.dll". "--nostdlib" gives name "nostdlib" and an empty value.
            var separator = line.IndexOf( ':' );
            var name = separator < 0 ? line.Substring( 2 ) : line.Substring( 2, separator - 2 );
            var value = separator < 0 ? "" : line.Substring( separator + 1 ).Trim();
            var isTrue = string.Equals( value, "true", StringComparison.OrdinalIgnoreCase );

            // Names match case-insensitively.
            switch ( name.ToLowerInvariant() )
            {
                case "temp-output":
                case "target-framework":
                case "output-name":
                    // These options have no csc counterpart and are dropped.
                    return null;
                case "out":
                    return "/out:" + Quote( value );
                case "reference":
                    return "/reference:" + Quote( value );
                case "resource":
                    return "/resource:" + Quote( value );
                case "define":
                    return "/define:" + value;
                case "suppress-warning":
                    return "/nowarn:" + value;
                case "language-version":
                    return "/langversion:" + value;
                case "platform":
                    return "/platform:" + value;
                case "debug-type":
                    return "/debug:" + value;
                case "key-file":
                    return "/keyfile:" + Quote( value );
                case "emit-entry-point":
                    // Any value other than "true" gives a library.
                    return isTrue ? "/target:exe" : "/target:library";
                case "allow-unsafe":
                    // Boolean switches are emitted only for "true"; other values drop the line.
                    return isTrue ? "/unsafe" : null;
                case "optimize":
                    return isTrue ? "/optimize" : null;
                case "warnings-as-errors":
                    return isTrue ? "/warnaserror" : null;
                case "delay-sign":
                    return isTrue ? "/delaysign" : null;
                case "public-sign":
                    return isTrue ? "/publicsign" : null;
                case "additional-argument":
                    return value;
                default:
                    // Unknown options are passed through as csc switches: "--checked:true" becomes
                    // "/checked:true", and a name without a colon keeps none.
                    return "/" + name + ( separator < 0 ? "" : ":" + value );
            }
        }

        /// <summary>
        /// A value that already starts with a quote is left as it is.
        /// </summary>
        private static string Quote( string value ) => value.StartsWith( "\"" ) ? value : "\"" + value + "\"";

        /// <summary>
        /// Gets the csc.dll of the SDK that <c>dotnet</c> selects in <paramref name="workingDirectory"/>.
        /// </summary>
        private static string GetCscPath( string workingDirectory )
        {
            // The runtime directory lies at root/shared/Microsoft.NETCore.App/version, so going up
            // three levels reaches the dotnet root.
            var dotnetRoot = Path.GetFullPath( Path.Combine( RuntimeEnvironment.GetRuntimeDirectory(), "..", "..", ".." ) );

            // Running in workingDirectory lets a global.json found from there select the SDK.
            var startInfo = new ProcessStartInfo( "dotnet", "--version" )
            {
                WorkingDirectory = workingDirectory, RedirectStandardOutput = true, UseShellExecute = false
            };

            using var process = Process.Start( startInfo );
            // Output is read to the end before waiting, so the child cannot block on a full pipe.
            // Trim removes the newline.
            var sdkVersion = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();

            return Path.Combine( dotnetRoot, "sdk", sdkVersion, "Roslyn", "bincore", "csc.dll" );
        }
    }
}

/*
 * Locates the TFVC command-line tool and runs it in a repository's root directory, returning its
 * output or null with an error description. The tool path is looked up once per process from
 * candidates built on environment variables and kept in a static field. Impl supplies a
 * replaceable implementation created lazily.
 */
using System;
using System.Globalization;
using System.IO;
using PostSharp.Platform.Utilities;

namespace PostSharp.Sdk.Extensibility.VersionControl.Tfvc
{
    internal static class TfvcTool
    {
        private sealed class DefaultImpl : ITfvcTool
        {
            /// <summary>
            /// Lookup state: null means not searched yet, an empty string means the search failed,
            /// and any other value is the path found.
            /// </summary>
            static string tfvcTool = null;

            /// <summary>
            /// Tried in order; the first file that exists wins.
            /// </summary>
            private static readonly string[] tfvcToolCandidates = new string[]
            {
                @"%VS150COMNTOOLS%\..\IDE\CommonExtensions\Microsoft\TeamFoundation\Team Explorer\tf.exe",
                @"%VS140COMNTOOLS%\..\IDE\tf.exe",
                @"%VS120COMNTOOLS%\..\IDE\tf.exe"
            };

            public string CallTfvc( TfvcRepository repository, string arguments, out string errorDescription )
            {
                // After a failed search, later calls fail at once without probing again.
                if ( tfvcTool != null && tfvcTool.Length == 0 )
                {
                    errorDescription = $"TFVC tool path is unknown.";
                    return null;
                }

                if ( tfvcTool == null )
                {
                    foreach ( string tfvcToolCandidate in tfvcToolCandidates )
                    {
                        // An undefined variable stays as written in the expanded string, so that
                        // candidate fails File.Exists.
                        string tfvcToolCandidateExpanded = Environment.ExpandEnvironmentVariables( tfvcToolCandidate );

                        if ( File.Exists( tfvcToolCandidateExpanded ) )
                        {
                            tfvcTool = tfvcToolCandidateExpanded;
                            break;
                        }
                    }

                    if ( tfvcTool == null )
                    {
                        errorDescription = $"TFVC tool path not found.";
                        tfvcTool = "";
                        return null;
                    }
                }

                using ( StringWriter stringWriter = new StringWriter() )
                {
                    // Exceptions from InvokeTool are not caught here and reach the caller.
                    int exitCode = ToolInvocationHelper.InvokeTool(
                        tfvcTool,
                        arguments,
                        repository.RootDirectory,
                        stringWriter,
                        false );

                    if ( exitCode != 0 )
                    {
                        errorDescription = string.Format(
                            CultureInfo.InvariantCulture,
                            "TFVC tool exited with code {0} with arguments \"{1}\" in directory \"{2}\".",
                            exitCode,
                            arguments,
                            repository.RootDirectory );
                        return null;
                    }

                    string result = stringWriter.ToString();

                    errorDescription = null;
                    return result;
                }
            }
        }

        private static ITfvcTool impl;

        /// <summary>
        /// Same lazy default as GitTool.Impl: the setter replaces the implementation, and null
        /// brings back a new default on the next read.
        /// </summary>
        public static ITfvcTool Impl
        {
            get
            {
                if ( impl == null )
                {
                    impl = new DefaultImpl();
                }

                return impl;
            }
            set
            {
                impl = value;
            }
        }
    }
}

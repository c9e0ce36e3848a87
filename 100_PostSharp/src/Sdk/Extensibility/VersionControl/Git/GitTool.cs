/*
 * Runs the git executable in a repository's root directory and returns its captured output, or
 * null with an error description. Impl is created lazily with the default implementation and can
 * be replaced through its setter, and GitRepository goes through Impl.
 */
using System;
using System.Globalization;
using System.IO;
using PostSharp.Platform.Utilities;

namespace PostSharp.Sdk.Extensibility.VersionControl.Git
{
    internal static class GitTool
    {
        private sealed class DefaultImpl : IGitTool
        {
            public string CallGit( GitRepository repository, string arguments, out string errorDescription )
            {
                using ( StringWriter stringWriter = new StringWriter() )
                {
                    int exitCode;
                    try
                    {
                        // Any exception from starting git, such as git not being on PATH, becomes
                        // an error description and a null result instead of propagating.
                        exitCode = ToolInvocationHelper.InvokeTool(
                            "git",
                            arguments,
                            repository.RootDirectory,
                            stringWriter,
                            false );
                    }
                    catch ( Exception e )
                    {
                        errorDescription = string.Format( CultureInfo.InvariantCulture, "Error calling \"git\" command. You might need to add the \"git\" command to the PATH environment variable. Error message: {0}", e.Message );
                        return null;
                    }

                    // A non-zero exit is also reported as null; success clears errorDescription.
                    if ( exitCode != 0 )
                    {
                        errorDescription = string.Format(
                            CultureInfo.InvariantCulture,
                            "Git exited with code {0} with arguments \"{1}\" in directory \"{2}\".",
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

        private static IGitTool impl;

        /// <summary>
        /// Returns the assigned implementation, or creates DefaultImpl on first read when none is
        /// set; assigning null makes the next read create a new default.
        /// </summary>
        public static IGitTool Impl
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

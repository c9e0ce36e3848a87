using System;
using System.Collections.Generic;

namespace PostSharp
{
    /// <summary>
    /// Tells whether the current process runs without a user who could answer a prompt (a build server, a service).
    /// The hosts copy the flag into every application domain they create.
    /// </summary>
    public static class ProcessUtilities
    {
        private static readonly string[] buildServerVariables =
        {
            "TF_BUILD", "CI", "JENKINS_URL", "TEAMCITY_VERSION", "BUILD_NUMBER", "GITHUB_ACTIONS", "GITLAB_CI", "APPVEYOR", "TRAVIS"
        };

        private static bool? isCurrentProcessUnattended;

        /// <summary>
        /// Gets or sets whether the current process is unattended; detected on first read unless set.
        /// </summary>
        public static bool IsCurrentProcessUnattended
        {
            get => isCurrentProcessUnattended ?? (bool) ( isCurrentProcessUnattended = DetectUnattendedProcess( out _ ) );
            set => isCurrentProcessUnattended = value;
        }

        /// <summary>
        /// Detects whether the current process is unattended, and says in <paramref name="log"/> why.
        /// </summary>
        public static bool DetectUnattendedProcess( out string log )
        {
            List<string> reasons = new List<string>();

            if ( !Environment.UserInteractive )
                reasons.Add( "the process is not in an interactive session" );

            foreach ( string variable in buildServerVariables )
            {
                if ( !string.IsNullOrEmpty( Environment.GetEnvironmentVariable( variable ) ) )
                    reasons.Add( "the environment variable " + variable + " is set" );
            }

            log = reasons.Count == 0
                ? "The process is attended."
                : "The process is unattended because " + string.Join( ", ", reasons ) + ".";

            return reasons.Count > 0;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace PostSharp.VisualStudio.Services.TargetFramework.TargetFrameworks
{
    internal static partial class FrameworkVersionUtils
    {
        /// <summary>
        /// Splits the value of the MSBuild <c>TargetFrameworks</c> property (<c>net48;netstandard2.0</c>) into its
        /// target framework aliases, without blanks or empty entries.
        /// </summary>
        public static IEnumerable<string> SplitTargetFrameworksProperty( this string targetFrameworks )
        {
            return ( targetFrameworks ?? "" )
                .Split( new[] { ';' }, StringSplitOptions.RemoveEmptyEntries )
                .Select( f => f.Trim() )
                .Where( f => f.Length > 0 );
        }
    }
}

/*
 * Text formatting options plus a CreateLogger hook that chooses each category's ILogger.
 */
using System;
using PostSharp.Patterns.Diagnostics.Backends.Text;
using Microsoft.Framework.Logging;
using PostSharp.Patterns.Formatters;


namespace PostSharp.Patterns.Diagnostics.Backends.AspNetLogging
{
    public class AspNetFormattingOptions : TextFormattingOptions
    {
        /// <summary>
        /// By default, asks the backend's factory for a logger named after the category role.
        /// </summary>
        public Func<AspNetLoggingLoggingCategory, ILogger> CreateLogger { get; set; } = 
            category => category.Backend.LoggerFactory.CreateLogger( category.Role );
    }
}

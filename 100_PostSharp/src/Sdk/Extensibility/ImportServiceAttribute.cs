using System;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Declares a PostSharp task that should be instance of a given service and also provides
    /// type-safe access.
    /// </summary>
    /// <vebatim>
    /// Example:
    /// [ImportService]
    /// TransformationProvider transformationProvider;
    /// </vebatim>
    [AttributeUsage( AttributeTargets.Field, AllowMultiple = true )]
    public sealed class ImportServiceAttribute : System.Attribute
    {
        /// <summary>
        /// Declares a PostSharp service to be imported.
        /// </summary>
        public ImportServiceAttribute()
        {
        }
    }
}

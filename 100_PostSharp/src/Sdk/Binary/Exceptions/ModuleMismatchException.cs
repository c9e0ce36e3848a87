using System;

namespace PostSharp.Sdk.Binary.Exceptions
{
    /// <summary>
    /// Exception thrown when the version of the assembly for which a PostSharp
    /// database was created is different from the actual assembly.
    /// </summary>
    [Serializable]
    public sealed class ModuleMismatchException : ArgumentException
    {
        /// <summary>
        /// Initializes a new <see cref="ModuleMismatchException"/>.
        /// </summary>
        public ModuleMismatchException() : base("Module mismatch.")
        {
        }
    }
}

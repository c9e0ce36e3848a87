using System;
using System.Reflection;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Hosting
{
    /// <summary>
    /// Base class for a build environment.
    /// </summary>
    [Serializable]
    [Obfuscation( Exclude = true )]
    internal abstract class BuildEnvironment : MarshalByRefObject
    {
       

        /// <summary>
        /// Gets the default MSIL encoding. Can return null if the platform does not support MSIL Text.
        /// </summary>
        /// <returns>The default MSIL encoding, or null.</returns>
        [Obfuscation( Exclude = true )]
        public abstract Encoding GetDefaultMsilEncoding();

        /// <summary>
        /// Determines whether the platform is able to write MSIL Text.
        /// </summary>
        /// <returns>The compatibility of the platform with the IL writer.</returns>
        [Obfuscation( Exclude = true )]
        public abstract ILWriterCompatibility GetILWriterCompatibility();

        /// <summary>
        /// Assembles a .NET module.
        /// </summary>
        /// <param name="module">Module to assemble.</param>
        /// <param name="options">Assembly options.</param>
        [Obfuscation( Exclude = true )]
        public abstract void Assemble( ModuleDeclaration module, AssembleOptions options );


        /// <summary>
        /// Verifies an assembly with an external verifier.
        /// </summary>
        /// <param name="executable">Path of the executable file (.exe) or assembly file (.dll).</param>
        [Obfuscation( Exclude = true )]
        public abstract void Verify( string executable );
    }
}

/*
 * Declares the host services a build relies on: the default encoding for MSIL text, IL-writer
 * compatibility settings, assembling a module with given options, and verifying an output file.
 * Deriving from MarshalByRefObject lets callers in another application domain use an instance by
 * reference.
 */
using System;
using System.Text;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Hosting
{

    [Serializable]
    [global::System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal abstract class BuildEnvironment : MarshalByRefObject
    {
        [global::System.Reflection.Obfuscation(Exclude = true)]
        public abstract Encoding GetDefaultMsilEncoding();

        [global::System.Reflection.Obfuscation(Exclude = true)]
        public abstract ILWriterCompatibility GetILWriterCompatibility();

        [global::System.Reflection.Obfuscation(Exclude = true)]
        public abstract void Assemble(ModuleDeclaration module, AssembleOptions options);

        [global::System.Reflection.Obfuscation(Exclude = true)]
        public abstract void Verify(string fileName);
    }
}

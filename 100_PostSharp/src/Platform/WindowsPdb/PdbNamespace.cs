/*
 * Holds a single namespace name, set once in the constructor and exposed read-only.
 */
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.SerializationContext;

namespace PostSharp.Platform.WindowsPdb
{
    internal class PdbNamespace
    {
        public string Name { get; }
        

        public PdbNamespace( string name )
        {
            this.Name = name;
        }
    }
}

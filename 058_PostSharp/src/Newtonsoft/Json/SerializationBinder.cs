/*
 * Abstract mapping from an assembly name and type name to a Type, whose reverse mapping defaults
 * to returning null for both names.
 */
using System;

// ReSharper disable once CheckNamespace
namespace Newtonsoft.Json
{
    public abstract class SerializationBinder
    {
        public abstract Type BindToType(string assemblyName, string typeName);
        
        public virtual void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = null;
            typeName = null;
        }
    }
}

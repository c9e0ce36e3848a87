using System;
using System.Reflection;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Maps the types of the <see cref="PortableFormatter"/> to the names written in the stream, and back.
    /// </summary>
    public class PortableSerializationBinder
    {
        /// <summary>
        /// Gets the names under which a type is written.
        /// </summary>
        public virtual void BindToName( Type type, out string typeName, out string assemblyName )
        {
            typeName = type.FullName;
            assemblyName = type.Assembly.FullName;
        }

        /// <summary>
        /// Gets the type written under a name, or <c>null</c> when it cannot be found.
        /// </summary>
        public virtual Type BindToType( string typeName, string assemblyName )
        {
            return Type.GetType( typeName + ", " + assemblyName, false ) ?? FindInLoadedAssemblies( typeName, assemblyName );
        }

        private static Type FindInLoadedAssemblies( string typeName, string assemblyName )
        {
            string simpleName = new AssemblyName( assemblyName ).Name;
            foreach ( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
            {
                if ( assembly.GetName().Name == simpleName )
                {
                    Type type = assembly.GetType( typeName, false );
                    if ( type != null )
                        return type;
                }
            }

            return null;
        }
    }
}

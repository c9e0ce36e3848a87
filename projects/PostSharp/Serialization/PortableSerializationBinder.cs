using System;
using System.Reflection;

namespace PostSharp.Serialization
{
    /// <summary>
    /// Maps the types of the <see cref="PortableFormatter"/> to the names written in the stream and back.
    /// </summary>
    public class PortableSerializationBinder
    {
        /// <summary>
        /// Gets the type of a name read from a stream, or <c>null</c> when it cannot be found.
        /// </summary>
        public virtual Type BindToType( string typeName, string assemblyName )
        {
            Type type = Type.GetType( typeName + ", " + assemblyName, false );

            if ( type != null )
                return type;

            string simpleName = new AssemblyName( assemblyName ).Name;

            foreach ( Assembly assembly in AppDomain.CurrentDomain.GetAssemblies() )
            {
                if ( string.Equals( assembly.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase ) )
                {
                    type = assembly.GetType( typeName, false );

                    if ( type != null )
                        return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Gets the names under which a type is written.
        /// </summary>
        public virtual void BindToName( Type type, out string typeName, out string assemblyName )
        {
            typeName = type.FullName;
            assemblyName = type.Assembly.FullName;
        }
    }
}

/*
 * Resolves serialized type names, first through the base portable binder and, when that returns
 * null, by finding an already loaded assembly whose full name matches exactly, or else loading it
 * by name. A type that still cannot be found raises InvalidOperationException.
 */
namespace PostSharp.VisualStudio.Package
{
    using System;
    using System.Linq;
    using System.Reflection;
    using PostSharp.Serialization;

    public class VisualStudioSerializationBinder : PortableSerializationBinder
    {

        public override Type BindToType(string typeName, string assemblyName)
        {
            var type = base.BindToType(typeName, assemblyName);

            if (type == null)
            {
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName.Equals(assemblyName, StringComparison.Ordinal)) ?? Assembly.Load(assemblyName);

                if (assembly == null)
                {
                    throw new InvalidOperationException("Cannot find or load assembly " + assemblyName);
                }

                type = assembly.GetType(typeName);

                if (type == null)
                {
                    throw new InvalidOperationException("Cannot find " + typeName + ", " + assemblyName);
                }
            }

            return type;
        }
    }
}

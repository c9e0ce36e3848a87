using System;
using System.Linq;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// The lookups of the code model that the add-in's tasks call in the forms of their engine line (which this engine
    /// lacks): a type by assembly-qualified reflection name, a method or property by name and predicate.
    /// </summary>
    internal static class CodeModelLookups
    {
        /// <summary>
        /// Gets a type definition by its reflection name, <c>Ns.Outer+Inner, Assembly</c> (the assembly read through the
        /// domain's locator), or <c>null</c>.
        /// </summary>
        public static TypeDefDeclaration FindTypeDefinition( this Domain domain, string typeName, BindingOptions bindingOptions )
        {
            int comma = typeName.IndexOf( ',' );
            if ( comma < 0 )
                return domain.Assemblies.Select( a => a.ManifestModule.FindTypeDefinition( typeName ) ).FirstOrDefault( t => t != null );

            System.Reflection.AssemblyName assemblyName = new System.Reflection.AssemblyName( typeName.Substring( comma + 1 ).Trim() );
            AssemblyEnvelope assembly = domain.GetAssembly( new AssemblyRefDeclaration { Name = assemblyName.Name, Version = assemblyName.Version },
                                                            bindingOptions | BindingOptions.DontThrowException );
            return assembly?.ManifestModule.FindTypeDefinition( typeName.Substring( 0, comma ).Trim() );
        }

        public static IMethod GetMethod( this MethodDefDeclarationCollection methods, string name, BindingOptions bindingOptions, Predicate<IMethod> predicate )
            => methods.GetByName( name ).FirstOrDefault( m => predicate( m ) );

        public static PropertyDeclaration GetProperty( this PropertyDeclarationCollection properties, string name, Predicate<PropertyDeclaration> predicate )
            => properties.GetByName( name ).FirstOrDefault( p => predicate( p ) );
    }
}

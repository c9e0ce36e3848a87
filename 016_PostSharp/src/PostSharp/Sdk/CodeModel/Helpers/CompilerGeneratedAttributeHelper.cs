using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace PostSharp.Sdk.CodeModel.Helpers
{
    /// <summary>
    /// Helper class for creating compiler-generation and debugging attributes.
    /// </summary>
    public static class CompilerGeneratedAttributeHelper
    {
        private class HelperAttributeCache
        {
            public readonly IMethod DebuggerNonUserCodeConstructor;
            public readonly IMethod CompilerGeneratedConstructor;

            public HelperAttributeCache( ModuleDeclaration module )
            {
                this.DebuggerNonUserCodeConstructor = module.FindMethod( "System.Diagnostics.DebuggerNonUserCodeAttribute, mscorlib",
                                                                          ".ctor", 0 );

                this.CompilerGeneratedConstructor =
                    module.FindMethod( "System.Runtime.CompilerServices.CompilerGeneratedAttribute, mscorlib",
                                       ".ctor", BindingOptions.DontThrowException, 0 );
            }
        }

        private static HelperAttributeCache GetCaches( ModuleDeclaration module )
        {
            return module.Cache.GetItem( () => new HelperAttributeCache( module ) );
        }


        /// <summary>
        /// Gets the custom attribute declaration for the <c>System.Diagnostics.DebuggerNonUserCodeAttribute</c>.
        /// </summary>
        /// <param name="module">Module.</param>
        /// <returns>Custom attribute declaration.</returns>
        public static CustomAttributeDeclaration GetDebuggerNonUserCodeAttribute( ModuleDeclaration module )
        {
            IMethod constructorMethod = GetCaches( module ).DebuggerNonUserCodeConstructor;
            return new CustomAttributeDeclaration( constructorMethod );
        }

        /// <summary>
        /// Adds the <see cref="CompilerGeneratedAttribute"/> to a specified declaration.
        /// </summary>
        /// <param name="declaration">Declaration to which the attribute should be added.</param>
        public static void AddCompilerGeneratedAttribute( MetadataDeclaration declaration )
        {
            var attribute = GetCompilerGeneratedAttribute( declaration.Module );

            if ( attribute != null && declaration.CustomAttributes.GetOneByType( attribute.Constructor.DeclaringType ) == null )
            {
                declaration.CustomAttributes.Add( attribute );
            }
            
        }

        /// <summary>
        /// Adds the <see cref="DebuggerNonUserCodeAttribute"/> to a specified declaration.
        /// </summary>
        /// <param name="declaration">Declaration to which the attribute should be added.</param>
        public static void AddDebuggerNonUserCodeAttribute( MetadataDeclaration declaration )
        {
            var attribute = GetDebuggerNonUserCodeAttribute( declaration.Module );

            if ( attribute != null && declaration.CustomAttributes.GetOneByType( attribute.Constructor.DeclaringType ) == null )
            {
                declaration.CustomAttributes.Add( attribute );
            }
        }

        /// <summary>
        /// Gets the custom attribute declaration for the <c>System.Runtime.CompilerServices.CompilerGeneratedAttribute</c>.
        /// </summary>
        /// <param name="module">Module.</param>
        /// <returns>Custom attribute declaration, or <b>null</b> if the <c>System.Runtime.CompilerServices.CompilerGeneratedAttribute</c>
        /// cannot be found.</returns>
        public static CustomAttributeDeclaration GetCompilerGeneratedAttribute( ModuleDeclaration module )
        {
            IMethod constructorMethod = GetCaches(module).CompilerGeneratedConstructor;

         
            if ( constructorMethod == null )
                return null;

            return new CustomAttributeDeclaration( constructorMethod );
        }
    }
}

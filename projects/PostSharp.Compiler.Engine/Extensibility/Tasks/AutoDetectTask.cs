using System.Collections.Generic;
using System.Text;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Reads the <see cref="RequirePostSharpAttribute"/> custom attributes of the assembly being built and of the
    /// assemblies it references, and has the project load the plug-in each names and add the task (part) it names.
    /// The aspect weaver calls <see cref="ProcessRequirePostSharpAttribute"/> for the attributes of aspect types.
    /// With the weaving layer, the attributes of the types of the module's annotations are read too
    /// (<see cref="ProcessAnnotationTypes"/>).
    /// </summary>
    public sealed partial class AutoDetectTask : Task
    {
        private readonly HashSet<string> processed = new HashSet<string>();

        public override bool Execute()
        {
            ModuleDeclaration module = this.Project.Module;

            bool success = this.ProcessAssembly( module.AssemblyManifest.CustomAttributes, false );

            foreach ( AssemblyRefDeclaration reference in module.AssemblyRefs )
            {
                AssemblyEnvelope assembly = reference.GetAssemblyEnvelope( BindingOptions.DontThrowException );
                if ( assembly?.ManifestModule?.AssemblyManifest == null )
                    continue;

                success &= this.ProcessAssembly( assembly.ManifestModule.AssemblyManifest.CustomAttributes, false );
            }

            this.ProcessAnnotationTypes( ref success );

            return success;
        }

        /// <summary>
        /// Processes the <see cref="RequirePostSharpAttribute"/> attributes of the types of the module's annotations.
        /// </summary>
        partial void ProcessAnnotationTypes( ref bool success );

        private bool ProcessAssembly( IEnumerable<CustomAttributeDeclaration> customAttributes, bool immediate )
        {
            bool success = true;

            foreach ( CustomAttributeDeclaration attribute in customAttributes )
            {
                if ( IsRequirePostSharpAttribute( attribute ) )
                    success &= this.ProcessRequirePostSharpAttribute( attribute, immediate );
            }

            return success;
        }

        private static bool IsRequirePostSharpAttribute( CustomAttributeDeclaration attribute )
        {
            ITypeSignature type = attribute.Constructor?.DeclaringType;
            if ( type == null )
                return false;

            StringBuilder name = new StringBuilder();
            type.WriteReflectionName( name, ReflectionNameOptions.None );
            return name.ToString() == typeof(RequirePostSharpAttribute).FullName;
        }

        /// <summary>
        /// Loads the plug-in and adds the task that a <see cref="RequirePostSharpAttribute"/> names (either may be
        /// <c>null</c>); <c>false</c> when the plug-in or the task type cannot be found (reported).
        /// </summary>
        /// <param name="immediate">Whether the task is required while the project runs (by the aspect weaver).</param>
        public bool ProcessRequirePostSharpAttribute( CustomAttributeDeclaration attribute, bool immediate )
        {
            string plugIn = attribute.ConstructorArguments.Count > 0 ? attribute.ConstructorArguments[0].Value?.Value as string : null;
            string part = attribute.ConstructorArguments.Count > 1 ? attribute.ConstructorArguments[1].Value?.Value as string : null;

            if ( !this.processed.Add( plugIn + "|" + part ) )
                return true;

            CoreTrace.ProjectLoader?.WriteLine( "[RequirePostSharp( {0}, {1} )] on {2}.", plugIn, part, attribute.Parent );

            MessageLocation location = MessageLocation.Of( attribute.Parent );

            if ( plugIn != null && !this.Project.LoadPlugIn( plugIn, location ) )
                return false;

            return part == null || this.Project.RequireTask( part, location );
        }
    }
}

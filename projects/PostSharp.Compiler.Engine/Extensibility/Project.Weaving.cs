/*
 * The project keeps its own tags and builds its task collection and target framework on first
 * access, caching each in a field. The target framework comes from the module's assembly-level
 * TargetFrameworkAttribute when its first argument parses as a FrameworkName. Failing that, it
 * comes from the version of a referenced mscorlib, and after that from the framework the engine
 * runs on. CreateTargetFramework turns the chosen FrameworkName into a portable or ordinary
 * TargetFramework.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// What the weaving tasks ask of the project: its tasks by type name, tags, the services (as an
    /// <see cref="IProjectServiceProvider"/>) and the framework that the module targets.
    /// </summary>
    public sealed partial class Project : IProjectServiceProvider, ITaggable
    {
        private readonly Dictionary<TagId, object> tags = new Dictionary<TagId, object>();
        private TaskCollection taskCollection;
        private TargetFramework targetFramework;

        /// <summary>
        /// Gets the tasks of the project.
        /// </summary>
        public TaskCollection Tasks => this.taskCollection ??= new TaskCollection( this.tasks );

        public T GetTag<T>( TagId tagId )
        {
            // A missing tag gives default(T). A stored value of another type makes the cast throw
            // InvalidCastException.
            return this.tags.TryGetValue( tagId, out object value ) ? (T) value : default;
        }

        public void SetTag<T>( TagId tagId, T value )
        {
            this.tags[tagId] = value;
        }

        /// <summary>
        /// Gets the framework that the module targets: the one its <see cref="TargetFrameworkAttribute"/> names, else the
        /// .NET Framework of the <c>mscorlib</c> it references, else the framework the engine runs on.
        /// </summary>
        public TargetFramework TargetFramework => this.targetFramework ??= this.GetModuleTargetFramework();

        private TargetFramework GetModuleTargetFramework()
        {
            ModuleDeclaration module = this.Module;

            if ( module?.AssemblyManifest != null )
            {
                foreach ( CustomAttributeDeclaration attribute in module.AssemblyManifest.CustomAttributes )
                {
                    ITypeSignature type = attribute.Constructor?.DeclaringType;
                    // Attributes without constructor arguments are skipped, so reading argument 0
                    // below cannot go out of range.
                    if ( type == null || attribute.ConstructorArguments.Count == 0 )
                        continue;

                    // The type is matched by its full reflection name, namespace included, rather
                    // than by identity.
                    StringBuilder name = new StringBuilder();
                    type.WriteReflectionName( name, ReflectionNameOptions.None );
                    if ( name.ToString() != typeof(TargetFrameworkAttribute).FullName )
                        continue;

                    if ( attribute.ConstructorArguments[0].Value?.Value is string moniker )
                    {
                        FrameworkName frameworkName;
                        try
                        {
                            frameworkName = new FrameworkName( moniker );
                        }
                        catch ( ArgumentException )
                        {
                            // A moniker that FrameworkName rejects is ignored, so the search moves
                            // to the next attribute and then to the mscorlib fallback.
                            continue;
                        }

                        return CreateTargetFramework( frameworkName );
                    }
                }
            }

            Version mscorlibVersion = module?.AssemblyRefs.GetOneByName( "mscorlib" )?.Version;
            if ( mscorlibVersion != null )
            {
                return CreateTargetFramework( new FrameworkName( ".NETFramework", new Version( mscorlibVersion.Major, mscorlibVersion.Minor ) ) );
            }

            return TargetFramework.GetNativeFramework();
        }

        private static TargetFramework CreateTargetFramework( FrameworkName frameworkName )
        {
            // The moniker here is "Identifier,vMajor.Minor": for example,
            // ".NETStandard,Version=v2.0" becomes ".NETStandard,v2.0".
            string moniker = frameworkName.Identifier + ",v" + frameworkName.Version.ToString( 2 );
            // An empty profile is passed on as null, so frameworks without a profile all carry
            // null.
            string profile = string.IsNullOrEmpty( frameworkName.Profile ) ? null : frameworkName.Profile;

            return frameworkName.Identifier == ".NETPortable"
                       ? new TargetFrameworkPortable( moniker, frameworkName.Identifier, frameworkName.Version, profile )
                       : new TargetFramework( moniker, frameworkName.Identifier, frameworkName.Version, profile );
        }
    }
}

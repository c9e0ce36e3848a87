using System;

namespace PostSharp.Sdk.Extensibility
{
    /// <summary>
    /// Declares a type that implements <see cref="PostSharp.Extensibility.ProjectProvider"/>.
    /// Any type that implements <see cref="PostSharp.Extensibility.ProjectProvider"/> must be decorated with this attribute.
    /// </summary>
    /// <seealso cref="ProjectProvider"/>
    [AttributeUsage( AttributeTargets.Assembly, AllowMultiple = true )]
    [Obsolete( "Use ExportTask, ExportService and/or ExportProject." )]
    public sealed class AssemblyProjectProviderAttribute : System.Attribute
    {
        /// <summary>
        /// Declares a type that implements <see cref="PostSharp.Extensibility.ProjectProvider"/> and provides loader projects.
        /// </summary>
        /// <param name="projectName">Name under which a loader project is declared in extensions manifest.</param>
        /// <param name="providerType">Type that implements <see cref="PostSharp.Extensibility.ProjectProvider"/> and
        ///                            provides loader projects.</param>
        public AssemblyProjectProviderAttribute( string projectName, Type providerType )
        {
            this.ProviderType = providerType;
            this.ProjectName = projectName;
        }

        /// <summary>
        /// Declares a type that implements <see cref="PostSharp.Extensibility.ProjectProvider"/> and provides loader
        /// projects.
        /// </summary>
        /// <param name="providerType">Type that implements <see cref="PostSharp.Extensibility.ProjectProvider"/> and
        ///                            provides loader projects.</param>
        public AssemblyProjectProviderAttribute( Type providerType )
        {
            this.ProviderType = providerType;
        }

        /// <summary>
        /// Gets the name under which a project is declared in the extension manifest.
        /// </summary>
        public string ProjectName { get; private set; }

        /// <summary>
        /// Gets the type that implements <see cref="PostSharp.Extensibility.ProjectProvider"/> and
        /// provides loader projects.
        /// </summary>
        [Obsolete( "Use the ProviderType property." )]
        public Type Type => this.ProviderType;

        /// <summary>
        /// Gets the type that implements <see cref="PostSharp.Extensibility.ProjectProvider"/> and
        /// provides loader projects.
        /// </summary>
        public Type ProviderType { get; private set; }
    }
}

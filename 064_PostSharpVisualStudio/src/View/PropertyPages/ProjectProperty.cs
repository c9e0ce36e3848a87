/*
 * Holds an immutable description of one project property: its name, storage kind, whether it is
 * configuration-independent, and a fallback flag, all fixed at construction. ToString yields the
 * name.
 */
namespace PostSharp.VisualStudio.View.PropertyPages
{
    internal class ProjectProperty
    {
        /// <summary>
        /// Defaults to Default storage, configuration-dependent and fallback true.
        /// </summary>
        public ProjectProperty( string name ) :
            this( name, ProjectPropertyStorage.Default, false, true )
        {

        }

        public ProjectProperty( string name, ProjectPropertyStorage storage, bool configurationIndependent, bool fallback )
        {
            this.Name = name;
            this.Storage = storage;
            this.ConfigurationIndependent = configurationIndependent;
            this.Fallback = fallback;
        }

        public string Name { get; private set; }

        public ProjectPropertyStorage Storage { get; private set; }

        public bool ConfigurationIndependent { get; private set; }

        public bool Fallback { get; private set; }

        public override string ToString()
        {
            return this.Name;
        }
    }
}

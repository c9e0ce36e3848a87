/*
 * Immutable description of a project property, holding its name, a ProjectPropertyStorage value
 * and a configuration-independence flag.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [Immutable]
    internal class ProjectProperty
    {
        /// <summary>
        /// Only the name is required; when omitted, storage takes the default
        /// ProjectPropertyStorage value and the flag is false.
        /// </summary>
        public ProjectProperty( string name, ProjectPropertyStorage storage = default(ProjectPropertyStorage), bool configurationIndependent = false )
        {
            this.Name = name;
            this.Storage = storage;
            this.ConfigurationIndependent = configurationIndependent;
        }

        public string Name { get; private set; }

        public ProjectPropertyStorage Storage { get; private set; }

        public bool ConfigurationIndependent { get; private set; }

        /// <summary>
        /// Returns just the name, so lists and debug views show the property by name.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}

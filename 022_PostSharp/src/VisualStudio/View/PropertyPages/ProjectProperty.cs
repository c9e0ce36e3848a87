/*
 * Describes one project property by its name, its storage and whether it is
 * configuration-independent, all set once in the constructor and read-only afterwards.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.View.PropertyPages
{
    [Immutable]
    internal class ProjectProperty
    {
        public string Name { get; private set; }
        public ProjectPropertyStorage Storage { get; private set; }
        public bool ConfigurationIndependent { get; private set; }

        /// <summary>
        /// Because of [Optional], callers may omit the last two arguments; storage then takes its
        /// default value and configurationIndependent is false.
        /// </summary>
        protected ProjectProperty( string name, [Optional] ProjectPropertyStorage storage, [Optional] bool configurationIndependent )
        {
            this.Name = name;
            this.Storage = storage;
            this.ConfigurationIndependent = configurationIndependent;
        }

        public override string ToString() => this.Name;
    }
}

/*
 * Describes one attribute to be added to source code: its name, positional arguments, named
 * property values, a value string and the namespaces it needs imported. The class carries the
 * PostSharp [Freezable] attribute, and its three collection properties are marked [Child].
 */
using System.Collections.Immutable;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Services.Language.VisualCSharp;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Freezable]
    public class AttributeDescription
    {
        private ImmutableDictionary<string, string> properties;
        private ImmutableList<string> arguments;
        private ImmutableList<string> imports;

        /// <summary>
        /// Starts every collection empty and Value as an empty string, while Name stays null until
        /// it is set. The setters still accept null, so readers such as DteAttributeAdder check the
        /// collections for null.
        /// </summary>
        public AttributeDescription()
        {
            Properties = ImmutableDictionary<string, string>.Empty;
            Arguments = ImmutableList<string>.Empty;
            Imports = ImmutableList<string>.Empty;
            Value = string.Empty;
        }

        public string Name { get; set; }

        [Child]
        public ImmutableDictionary<string, string> Properties { get { return properties; } set { properties = value; } }

        [Child]
        public ImmutableList<string> Arguments { get { return arguments; } set { arguments = value; } }

        [Child]
        public ImmutableList<string> Imports { get { return imports; } set { imports = value; } }

        public string Value { get; set; }
    }
}

/*
 * Holds an immutable description of an attribute: its name, named properties, arguments, imports
 * and value. The constructor replaces each null collection with its empty instance and a null
 * value with an empty string, so readers of those members need no null checks. Name alone may stay
 * null.
 */
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Immutable;

namespace PostSharp.VisualStudio.Services.Language
{
    [Immutable]
    public class AttributeDescription
    {
        public AttributeDescription( string name = null, ImmutableDictionary<string, string> properties = null, ImmutableList<string> arguments = null, ImmutableList<string> imports = null, string value = null )
        {
            this.Name = name;
            this.Properties = properties ?? ImmutableDictionary<string, string>.Empty;
            this.Arguments = arguments ?? ImmutableList<string>.Empty;
            this.Imports = imports ?? ImmutableList<string>.Empty;
            this.Value = value ?? string.Empty;
        }

        public string Name { get; }

        [Child]
        public ImmutableDictionary<string, string> Properties { get; }

        [Child]
        public ImmutableList<string> Arguments { get; }

        [Child]
        public ImmutableList<string> Imports { get; }

        public string Value { get; }
    }
}

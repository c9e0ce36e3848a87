/*
 * Reports one fixed build property, the VSIX version, through IBuildPropertiesSource.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Build
{
    [Immutable]
    internal class PostSharpVsixPresenceNotifier : IBuildPropertiesSource
    {
        public IReadOnlyDictionary<string, string> GetProperties()
        {
            return properties;
        }

        /// <summary>
        /// Static and immutable, so every instance shares this one dictionary and callers cannot
        /// change it.
        /// </summary>
        private static readonly ImmutableDictionary<string, string> properties = new Dictionary<string, string>()
            { { "PostSharpVsixVersion", "6.7.7.0" } }.ToImmutableDictionary();
    }
}

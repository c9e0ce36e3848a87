/*
 * Exported through MEF as a build-properties source. It hands out one dictionary, built once in
 * the static constructor, holding a single version property, and every call returns that same
 * instance.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Build
{
    [Export( typeof(IBuildPropertiesSource) )]
    [Immutable]
    internal class PostSharpVsixPresenceNotifier : IBuildPropertiesSource
    {
        private static readonly Dictionary<string, string> properties;

        public IReadOnlyDictionary<string, string> GetProperties()
        {
            return properties;
        }

        static PostSharpVsixPresenceNotifier()
        {
            properties = new Dictionary<string, string>()
                             {
                                 { "PostSharpVsixVersion", "6.1.12.0" }
                             };
        }
    }
}

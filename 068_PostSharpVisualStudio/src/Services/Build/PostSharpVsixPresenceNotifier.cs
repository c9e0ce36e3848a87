/*
 * Provides one fixed build property that announces the extension and its version. The global build
 * properties provider applies it before every build.
 */
using PostSharp.VisualStudio.Shell;
using System.Collections.Generic;
using System.ComponentModel.Composition;

namespace PostSharp.VisualStudio.Services.Build
{
  [Export( typeof( IBuildPropertiesSource ) )]
  internal class PostSharpVsixPresenceNotifier : IBuildPropertiesSource
  {
    private static readonly Dictionary<string, string> properties = new Dictionary<string, string>()
    {
      { "PostSharpVsixVersion", "6.1.23.0" }
    };

    /// <summary>
    /// Every call returns the same static dictionary, which holds its single entry.
    /// </summary>
    public IReadOnlyDictionary<string, string> GetProperties() => properties;
  }
}

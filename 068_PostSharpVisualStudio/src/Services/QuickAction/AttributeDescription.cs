/*
 * Describes an attribute to insert into source code: its name, Key=Value property pairs,
 * positional arguments and namespaces to import, with the collections starting empty rather than
 * null.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using System.Collections.Immutable;
using ICodeElement = EnvDTE.CodeElement;

namespace PostSharp.VisualStudio.Services.QuickAction
{
  [Freezable]
  public class AttributeDescription
  {
    public string Name { get; set; }

    /// <summary>
    /// Each pair is written as Key=Value with the value inserted as it stands, so the value must
    /// already be valid source text, such as a quoted string.
    /// </summary>
    [Child]
    public ImmutableDictionary<string, string> Properties { get; set; } = ImmutableDictionary<string, string>.Empty;

    [Child]
    public ImmutableList<string> Arguments { get; set; } = ImmutableList<string>.Empty;

    [Child]
    public ImmutableList<string> Imports { get; set; } = ImmutableList<string>.Empty;

    public string Value { get; set; } = string.Empty;
  }
}

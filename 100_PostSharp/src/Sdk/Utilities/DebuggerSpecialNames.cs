using System.Globalization;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Utilities
{
    /// <summary>
    /// Encapsulates name conventions to mark special variables that have special semantic
    /// in a debugger. When stepping into code in Visual Studio's managed debugger, it
    /// will "hide" variables with names that match this convention.
    /// </summary>
    public static class DebuggerSpecialNames
    {
      /// <summary>
      /// Builds a declaration name that contains the special name markers. This is generic
      /// way to construct a name that will make Debuggers hide the underlying code structure.
      /// </summary>
      /// <param name="suffix">Additional suffix to separate similarly named types.</param>
      /// <param name="displayName">Name to be displayed in debuggers.</param>
      /// <param name="kind">Kind of declaration to identify.</param>
      public static string GetDeclarationSpecialName(string suffix, string displayName = null, DebuggerSpecialDeclarationKind kind = DebuggerSpecialDeclarationKind.Other)
      {
          return GetDeclarationSpecialNameImpl(suffix, displayName, kind);
      }

      private static string GetDeclarationSpecialNameImpl(string suffix, string displayName = null, DebuggerSpecialDeclarationKind kind = DebuggerSpecialDeclarationKind.Other)
      {
        // The result is an optional "CS$" prefix (lambda cache fields only), the clean display
        // name in angle brackets, the kind as a single character, then "__" and the suffix when
        // there is one. For example, display name "Foo" and suffix "1" give "<Foo>", the kind
        // character, then "__1". GetCleanName strips an existing bracket pair, so an already
        // special name is not nested. A null display name leaves the brackets empty.
        return string.Format(CultureInfo.InvariantCulture, "{0}<{1}>{2}{3}", kind == DebuggerSpecialDeclarationKind.LambdaCacheField ? "CS$" : "", GetCleanName(displayName), (char)kind,
                             suffix == null ? "" : "__" + suffix);
      }

      /// <summary>
      /// Gets the <see cref="DebuggerSpecialDeclarationKind"/> of a debugger special name.
      /// </summary>
      /// <returns>
      /// The aspect of the name, or null if the name is not a debugger special name.
      /// </returns>
      public static DebuggerSpecialDeclarationKind? GetSpecialDeclarationKind(string name)
      {
        var i = name.IndexOf('<');
        if ( i < 0)
        {
          return null;
        }

        // The search starts after '<', so a '>' that comes earlier does not count.
        int j = name.IndexOf('>', i + 1);
        if (j <= i)
        {
          return null;
        }

        // At least one character must follow '>', because that character holds the kind.
        if (name.Length < j + 2)
        {
          return null;
        }

        // Any character after '>' is cast to the enum without checking that it is a defined kind.
        return (DebuggerSpecialDeclarationKind) name[j+1];
      }

      /// <summary>
      /// Gets the clean display name of a declaration.
      /// </summary>
      internal static string GetCleanName(string name)
      {
        if (name == null)
        {
          return null;
        }

        int i = name.IndexOf('<');
        if ( i < 0)
        {
          return name;
        }

        // A name that contains '<' must also contain a '>' after it, or Substring throws. For
        // example, "<Foo>x__1" gives "Foo".
        return name.Substring( i + 1, name.IndexOf('>') - i - 1 );
      }

      /// <summary>
      /// Gets the declaration name suffix.
      /// </summary>
      internal static string GetSuffix(string name)
      {
        if (name == null)
        {
          return null;
        }

        int i = name.IndexOf('<');
        if (i < 0)
        {
          return null;
        }

        int j = name.IndexOf('>', i +1);
        // Unlike GetSpecialDeclarationKind, empty brackets "<>" count as having no suffix.
        if (j <= i + 1)
        {
          return null;
        }

        // There must be room for the kind character, the two-character "__" separator and at least
        // one more character.
        if (name.Length < j + 2 + 2 + 1)
        {
          return null;
        }

        return name.Substring( j + 4);
      }

      /// <summary>
      /// Converts a special name back into an underscore-prefixed, camel-cased name.
      /// </summary>
      internal static string ReverseClrRenaming( string name)
      {
        var i = name.IndexOf('<');
        if (i < 0)
        {
          return null;
        }

        var j = name.IndexOf('>', i + 1);
        // Empty brackets give null because there is no first character to lower-case.
        if (j <= i + 1)
        {
          return null;
        }

        // For example, "<Foo>x" gives "_foo": only the first character is lower-cased.
        var result = "_" + char.ToLowerInvariant(name[i + 1]) + name.Substring(i + 2, j - i - 2);
        return result;
      }

      internal static string GetArgsVariableName(Domain domain)
      {
        return GetVariableSpecialName(domain, "args", DebuggerSpecialVariableKind.ShortLived);
      }

      internal static string GetReturnValueVariableName(Domain domain)
      {
        return GetVariableSpecialName(domain, "returnValue", DebuggerSpecialVariableKind.ReturnValue);
      }

      /// <summary>
      /// The escaped {{0}} is not consumed when the kind is formatted into {0}, so a second {0}
      /// slot remains.
      /// </summary>
      private static readonly CommonString standardVariableTemplate = new CommonString("CS${0}${{0}}");
      private static readonly CommonString standardVariableSuffixedTemplate = new CommonString("CS${0}${{0}}__{1}");

      /// <summary>
      /// Gets a variable name that contains the special name markers. This is generic
      /// way to construct a name that will make Debuggers hide the underlying code structure.
      /// </summary>
      public static string GetVariableSpecialName(string suffix = null, DebuggerSpecialVariableKind kind = DebuggerSpecialVariableKind.ShortLived)
      {
        // The current project must be a Project, or the cast throws.
        return GetVariableSpecialNameImpl(((Project)PostSharpEnvironment.CurrentProject).Domain, suffix, kind);
      }

      /// <summary>
      /// Gets a variable name that contains the special name markers. This is generic
      /// way to construct a name that will make Debuggers hide the underlying code structure.
      /// </summary>
      public static string GetVariableSpecialName(Domain domain, string suffix = null, DebuggerSpecialVariableKind kind = DebuggerSpecialVariableKind.ShortLived)
      {
        return GetVariableSpecialNameImpl(domain, suffix, kind);
      }

      internal static string GetVariableSpecialNameImpl(Domain domain, string suffix, DebuggerSpecialVariableKind kind = DebuggerSpecialVariableKind.ShortLived)
      {
        // A null suffix selects the template without the "__" separator.
        if (suffix == null)
          return domain.StringFactory.GetTemplatedOrdinalString(standardVariableTemplate, (int)kind, null);
        else
          return domain.StringFactory.GetTemplatedOrdinalString(standardVariableSuffixedTemplate, (int)kind, suffix);
      }
    }
}

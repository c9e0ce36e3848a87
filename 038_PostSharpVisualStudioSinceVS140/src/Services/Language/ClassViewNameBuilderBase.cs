/*
 * Builds display names for code declarations into a caller-supplied StringBuilder. The overload
 * taking a plain DeclarationInfo dispatches on Kind to the kind-specific overloads. Those
 * overloads first recurse to write the declaring type or parent member, then append '.', the
 * member name, any interface prefix and any parameter list. Type names pass through
 * BuildClassViewTypeName, which cuts them at punctuation and rewrites each piece according to the
 * ClassViewNameOptions flags and the DirectTypeAliases table. Subclasses supply that table, the
 * operator symbols, the backing-field regex, accessor names and the constructor and operator
 * formats.
 */
using PostSharp.VisualStudio.Model.Code;
using PostSharp.VisualStudio.Services.Language;
using PostSharp.VisualStudio.Utils;

using System;
using System.Collections.Immutable;
using System.Text;
using System.Text.RegularExpressions;

namespace PostSharp.VisualStudio.SinceVS140.Services.Language
{
  internal abstract class ClassViewNameBuilderBase
  {
    /// <summary>
    /// Characters at which BuildClassViewTypeName cuts a type name into tokens; each is copied back
    /// to the output.
    /// </summary>
    private readonly static char[] typeNameTokens;

    protected static readonly char[] Parenthesis;

    /// <summary>
    /// Operator symbols supplied by the subclass; nothing in this class reads them.
    /// </summary>
    protected abstract ImmutableDictionary<OperatorSemantic, string> OperatorsSemanticToSymbol { get; }

    /// <summary>
    /// Token-to-alias table used when type names are compacted; it is consulted only when
    /// DontCompactDirectTypeNames is not set.
    /// </summary>
    protected abstract ImmutableDictionary<string, string> DirectTypeAliases { get; }

    /// <summary>
    /// Must define a group named "property", whose value replaces the field name when it matches.
    /// </summary>
    protected abstract Regex PropertyBackingFieldRegex { get; }

    static ClassViewNameBuilderBase()
    {
      ClassViewNameBuilderBase.typeNameTokens = new char[] { ',', '<', '>', ' ', '[', ']', '*', '&', '?' };
      ClassViewNameBuilderBase.Parenthesis = new char[] { '(', ')' };
    }

    protected ClassViewNameBuilderBase()
    {
    }

    public abstract void BuildClassViewName(StringBuilder stringBuilder, ConstructorDeclarationInfo constructor, ClassViewNameOptions options);

    protected abstract string GetAccessorName(AccessorDeclarationInfo accessor);

    public abstract void BuildClassViewName(StringBuilder stringBuilder, OperatorDeclarationInfo @operator, ClassViewNameOptions options);

    /// <summary>
    /// Kinds not handled by the switch fall back to the declaration's FullName without any
    /// formatting.
    /// </summary>
    public virtual void BuildClassViewName(StringBuilder stringBuilder, DeclarationInfo declaration, ClassViewNameOptions options)
    {
      switch (declaration.Kind)
      {
        case DeclarationKind.Accessor:
          this.BuildClassViewName(stringBuilder, (AccessorDeclarationInfo)declaration, options);
          return;
        case DeclarationKind.Constructor:
          this.BuildClassViewName(stringBuilder, (ConstructorDeclarationInfo)declaration, options);
          return;
        case DeclarationKind.Property:
          this.BuildClassViewName(stringBuilder, (PropertyDeclarationInfo)declaration, options);
          return;
        case DeclarationKind.Event:
          this.BuildClassViewName(stringBuilder, (EventDeclarationInfo)declaration, options);
          return;
        case DeclarationKind.Method:
          this.BuildClassViewName(stringBuilder, (MethodDeclarationInfo)declaration, options);
          return;
        case DeclarationKind.Type:
          this.BuildClassViewName(stringBuilder, (TypeDeclarationInfo)declaration, options);
          return;
        case DeclarationKind.Field:
          this.BuildClassViewName(stringBuilder, (FieldDeclarationInfo)declaration, options);
          return;
        case DeclarationKind.Parameter:
          this.BuildClassViewName(stringBuilder, (ParameterDeclarationInfo)declaration, options);
          return;
        case DeclarationKind.Operator:
          this.BuildClassViewName(stringBuilder, (OperatorDeclarationInfo)declaration, options);
          return;
      }
      stringBuilder.Append(declaration.FullName);
    }

    /// <summary>
    /// Produces the parent method's full name followed by ".ParameterName".
    /// </summary>
    public virtual void BuildClassViewName(StringBuilder stringBuilder, ParameterDeclarationInfo parameter, ClassViewNameOptions options)
    {
      this.BuildClassViewName(stringBuilder, (DeclarationInfo)parameter.ParentMethod, options);
      stringBuilder.Append('.');
      stringBuilder.Append(parameter.ParameterName);
    }

    public virtual void BuildClassViewName(StringBuilder stringBuilder, AccessorDeclarationInfo accessor, ClassViewNameOptions options)
    {
      this.BuildClassViewName(stringBuilder, (DeclarationInfo)accessor.ParentMember, options);
      stringBuilder.Append('.');
      stringBuilder.Append(this.GetAccessorName(accessor));
    }

    /// <summary>
    /// Properties do not add IncludeNullParameters, so a property with an empty parameter array
    /// gets no parentheses.
    /// </summary>
    public virtual void BuildClassViewName(StringBuilder stringBuilder, PropertyDeclarationInfo property, ClassViewNameOptions options)
    {
      this.BuildClassViewName(stringBuilder, property.DeclaringType, options);
      stringBuilder.Append('.');
      this.BuildClassViewMemberName(stringBuilder, property.MemberName, property.InterfaceName, options);
      this.BuildClassViewParameterName(stringBuilder, property.GetParameters(), options, ClassViewNameBuilderBase.Parenthesis);
    }

    public virtual void BuildClassViewName(StringBuilder stringBuilder, EventDeclarationInfo @event, ClassViewNameOptions options)
    {
      this.BuildClassViewName(stringBuilder, @event.DeclaringType, options);
      stringBuilder.Append('.');
      this.BuildClassViewMemberName(stringBuilder, @event.MemberName, @event.InterfaceName, options);
    }

    public virtual void BuildClassViewName(StringBuilder stringBuilder, MethodDeclarationInfo method, ClassViewNameOptions options)
    {
      this.BuildClassViewName(stringBuilder, method.DeclaringType, options);
      stringBuilder.Append('.');
      string memberName = method.MemberName;
      // With this flag, a method name containing commas, such as "M<A,B>", becomes "M<A, B>".
      if ((options & ClassViewNameOptions.SpaceAfterCommaInMemberName) != ClassViewNameOptions.None)
      {
        memberName = memberName.Replace(",", ", ");
      }
      this.BuildClassViewMemberName(stringBuilder, memberName, method.InterfaceName, options);
      // IncludeNullParameters is forced on here, so a method with an empty parameter array still
      // ends in "()".
      this.BuildClassViewParameterName(stringBuilder, method.GetParameters(), options | ClassViewNameOptions.IncludeNullParameters, ClassViewNameBuilderBase.Parenthesis);
    }

    public virtual void BuildClassViewName(StringBuilder stringBuilder, TypeDeclarationInfo type, ClassViewNameOptions options)
    {
      this.BuildClassViewTypeName(stringBuilder, type.FullName, options, this.DirectTypeAliases);
    }

    /// <summary>
    /// Unlike the other overloads this one is not virtual, so subclasses cannot change how fields
    /// are named.
    /// </summary>
    public void BuildClassViewName(StringBuilder stringBuilder, FieldDeclarationInfo field, ClassViewNameOptions options)
    {
      this.BuildClassViewName(stringBuilder, field.DeclaringType, options);
      stringBuilder.Append('.');
      // A compiler-generated backing field is shown under its property's name, taken from the
      // regex's "property" group.
      Match match = this.PropertyBackingFieldRegex.Match(field.MemberName);
      if (match.Success)
      {
        stringBuilder.Append(match.Groups["property"].Value);
        return;
      }
      stringBuilder.Append(field.MemberName);
    }

    /// <summary>
    /// Walks the name from one separator to the next; each stretch of text becomes a token that is
    /// written as an alias, a simple name or unchanged, followed by its separator. Example, if the
    /// aliases map "System.Int32" to "int": "List&lt;System.Int32&gt;" yields "List", '&lt;', then
    /// "int", '&gt;'.
    /// </summary>
    protected virtual void BuildClassViewTypeName(StringBuilder stringBuilder, string typeName, ClassViewNameOptions options, ImmutableDictionary<string, string> typeAliases)
    {
      int position = 0;
      int tokenStart = 0;
      while (position < typeName.Length)
      {
        // IndexOfAny returns -1 when no separator remains; the final token is then taken up to the
        // end of the string with '\0' as a marker meaning no separator to write.
        position = typeName.IndexOfAny(ClassViewNameBuilderBase.typeNameTokens, position);
        char separator = '\0';
        if (position >= 0)
        {
          separator = typeName[position];
        }
        else
        {
          position = typeName.Length;
        }
        // With StripSpaces set, a space is dropped together with the text since the previous
        // separator; in "A, B" that text is empty, so only the space is lost.
        if (separator != ' ' || (options & ClassViewNameOptions.StripSpaces) == ClassViewNameOptions.None)
        {
          string token = typeName.Substring(tokenStart, position - tokenStart);
          bool appended = false;
          // An alias replaces the whole token, so SimpleNames is not applied to aliased tokens.
          if ((options & ClassViewNameOptions.DontCompactDirectTypeNames) == ClassViewNameOptions.None && typeAliases.TryGetValue(token, out string alias))
          {
            stringBuilder.Append(alias);
            appended = true;
          }
          if (!appended)
          {
            if ((options & ClassViewNameOptions.SimpleNames) != ClassViewNameOptions.None)
            {
              // Only the simple-name part is appended; the namespace part is discarded.
              NameUtils.SplitDottedName(token, out string namespaceName, out string simpleName);
              stringBuilder.Append(simpleName);
            }
            else
            {
              stringBuilder.Append(token);
            }
          }
          // SpaceAfterComma turns each ',' into ", "; combined with StripSpaces, "A, B" comes out
          // as "A, B" without a doubled space.
          if (separator == ',' && (options & ClassViewNameOptions.SpaceAfterComma) != ClassViewNameOptions.None)
          {
            stringBuilder.Append(", ");
          }
          else if (separator != '\0')
          {
            stringBuilder.Append(separator);
          }
        }
        // Skips over the separator just handled; after the final token position passes the
        // string's length and the loop ends.
        position++;
        tokenStart = position;
      }
    }

    /// <summary>
    /// Writes each parameter type name through BuildClassViewTypeName, separated by ", ", between
    /// the two characters passed in parenthesis. A null array writes nothing.
    /// </summary>
    protected virtual void BuildClassViewParameterName(StringBuilder stringBuilder, string[] parameters, ClassViewNameOptions options, char[] parenthesis)
    {
      if (parameters == null || (parameters.Length == 0 && (options & ClassViewNameOptions.IncludeNullParameters) == ClassViewNameOptions.None) || (options & ClassViewNameOptions.IncludeParameters) != ClassViewNameOptions.None)
      {
        return;
      }
      stringBuilder.Append(parenthesis[0]);
      for (int i = 0; i < parameters.Length; i++)
      {
        if (i > 0)
        {
          stringBuilder.Append(", ");
        }
        this.BuildClassViewTypeName(stringBuilder, parameters[i], options, this.DirectTypeAliases);
      }
      stringBuilder.Append(parenthesis[1]);
    }

    /// <summary>
    /// When the member implements an interface explicitly and DontCompactInterfaceNames is not set,
    /// the interface's type name is written first, so the result reads "IFoo.Member".
    /// </summary>
    protected void BuildClassViewMemberName(StringBuilder stringBuilder, string memberName, string interfaceName, ClassViewNameOptions options)
    {
      if ((options & ClassViewNameOptions.DontCompactInterfaceNames) == ClassViewNameOptions.None && !string.IsNullOrEmpty(interfaceName))
      {
        this.BuildClassViewTypeName(stringBuilder, interfaceName, options, this.DirectTypeAliases);
        stringBuilder.Append('.');
      }
      stringBuilder.Append(memberName);
    }
  }
}

/*
 * Adds an attribute to a Visual Studio code model element or to a whole file, then adds the
 * namespace imports listed with it. AddAttribute runs CreateAttribute first and AddImports second.
 * CreateAttribute joins positional arguments and named properties into one argument string and
 * passes it to the element's own AddAttribute call, chosen by element kind. Property accessors and
 * parameters instead get the bracketed attribute text typed in at their start point. AddImports
 * sends each import name to the code model of the file that holds the element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EnvDTE;
using EnvDTE80;
using PostSharp.VisualStudio.Services.Language;
using ICodeElement = EnvDTE.CodeElement;

namespace PostSharp.VisualStudio.Services.QuickAction
{
  internal static class DteAttributeAdder
  {
    public static void AddAttribute(object codeElement, AttributeDescription attribute)
    {
      // If an import step throws, the attribute has already been written to the code.
      CreateAttribute(codeElement, attribute);
      AddImports(codeElement, attribute);
    }

    private static void CreateAttribute(object element, AttributeDescription attribute)
    {
      ICodeElement codeElement = element as ICodeElement;
      FileCodeModel fileCodeModel = element as FileCodeModel;

      string argumentList = null;

      // Positional arguments come first, then named values as "Key=Value". Concat keeps every entry,
      // so two identical strings both appear.
      List<string> arguments = ((ICollection<string>)attribute.Arguments ?? new List<string>())
        .Concat(((IEnumerable<KeyValuePair<string, string>>)attribute.Properties ?? Enumerable.Empty<KeyValuePair<string, string>>())
          .Select(kv => $"{kv.Key}={kv.Value}")).ToList();

      // When both lists are empty, argumentList stays null, which lets the bracket cleanup below
      // run; for example, Arguments ["1"] with Properties {Level: "2"} gives "1, Level=2".
      if (((ICollection<string>)arguments).Any())
      {
        argumentList = string.Join(", ", arguments);
      }

      CodeAttribute attr;

      if (codeElement != null)
      {
        switch (codeElement.Kind)
        {
          case vsCMElement.vsCMElementFunction:
            var codeFunction = (CodeFunction)codeElement;
            // Accessors go through text insertion with newLine true, so on a multi-line accessor
            // the attribute gets its own line.
            if (codeFunction.FunctionKind == vsCMFunction.vsCMFunctionPropertyGet || codeFunction.FunctionKind == vsCMFunction.vsCMFunctionPropertySet)
            {
              // Somehow the rest of the code fails.
              CreateAttributeFromText(element, attribute, true);
              return;
            }
            else
            {
              attr = codeFunction.AddAttribute(attribute.Name, argumentList);
            }
            break;

          case vsCMElement.vsCMElementClass:
            attr = ((CodeClass)codeElement).AddAttribute(attribute.Name, argumentList);
            break;

          case vsCMElement.vsCMElementParameter:
            // Parameters take the attribute inline with one trailing space, giving text such as
            // "[Attr] string s".
            CreateAttributeFromText(element, attribute, false);
            return;

          case vsCMElement.vsCMElementEvent:
            attr = ((CodeEvent)codeElement).AddAttribute(attribute.Name, argumentList);
            break;

          case vsCMElement.vsCMElementVariable:
            attr = ((CodeVariable)codeElement).AddAttribute(attribute.Name, argumentList);
            break;

          case vsCMElement.vsCMElementProperty:
            attr = ((CodeProperty)codeElement).AddAttribute(attribute.Name, argumentList);
            break;

          case vsCMElement.vsCMElementStruct:
            attr = ((CodeStruct)codeElement).AddAttribute(attribute.Name, argumentList);
            break;

          case vsCMElement.vsCMElementInterface:
            attr = ((CodeInterface)codeElement).AddAttribute(attribute.Name, argumentList);
            break;

          // Any other element kind throws before anything is edited.
          default:
            throw new NotImplementedException();
        }
      }
      else if (fileCodeModel != null)
      {
        // A FileCodeModel receives the attribute through the file-level AddAttribute call.
        attr = fileCodeModel.AddAttribute(attribute.Name, argumentList);
      }
      else
      {
        throw new NotImplementedException();
      }

      if (string.IsNullOrEmpty(argumentList))
      {
        // Remove brackets if arguments are empty.
        var e = attr.EndPoint.CreateEditPoint();
        // This reads the two characters just before the attribute's end point, and only an exact
        // "()" there is deleted, so Attr() becomes Attr.
        var text = e.GetText(-2);
        if (text.Equals("()", StringComparison.OrdinalIgnoreCase))
          e.Delete(-2);
      }
    }

    /// <summary>
    /// Text insertion writes Name, then positional Arguments, then named values.
    /// </summary>
    private static void CreateAttributeFromText(object element, AttributeDescription attribute, bool newLine)
    {
      CodeElement codeElement = (CodeElement)element;
      EditPoint p = codeElement.StartPoint.CreateEditPoint();

      var builder = new StringBuilder();
      builder.Append('[');
      builder.Append(attribute.Name);
      var properties = attribute.Properties;
      var positional = (ICollection<string>)attribute.Arguments ?? new List<string>();
      if (positional.Count > 0 || (properties != null && properties.Count > 0))
      {
        builder.Append('(');
        // This flag turns true once the first entry is written, so every later entry, positional
        // or named, gets ", " in front; Name "Log", Arguments ["1"] and Properties {Level: "2"}
        // build "[Log(1, Level=2)]".
        bool first = false;
        foreach (var arg in positional)
        {
          if (first)
          {
            builder.Append(", ");
          }
          else
          {
            first = true;
          }
          builder.Append(arg);
        }
        foreach (var kv in (IEnumerable<KeyValuePair<string, string>>)properties ?? Enumerable.Empty<KeyValuePair<string, string>>())
        {
          if (first)
          {
            builder.Append(", ");
          }
          else
          {
            first = true;
          }
          builder.Append(kv.Key);
          builder.Append('=');
          builder.Append(kv.Value);
        }
        builder.Append(')');
      }

      builder.Append(']');
      
      // A multi-line element gets the attribute on its own line, then DisplayColumn - 1 spaces so
      // the element keeps its indent; at DisplayColumn 9 that is 8 spaces. Otherwise one space
      // separates the attribute from the element on the same line.
      if (newLine && codeElement.StartPoint.Line != codeElement.EndPoint.Line)
      {
        builder.AppendLine();
        builder.Append(' ', p.DisplayColumn - 1);
      }
      else
      {
        builder.Append(' ');
      }

      var str = builder.ToString();
      // Inserting at the element's start point places the text before the element's first
      // character.
      p.Insert(str);
    }

    private static void AddImport(object element, string importName)
    {
      FileCodeModel fileCodeModel = element as FileCodeModel;

      if (fileCodeModel == null)
      {
        if (element is ICodeElement codeElement)
        {
          // For a code element, the imports go into the code model of the project item that
          // contains it.
          fileCodeModel = codeElement.ProjectItem.FileCodeModel;
        }
        else
        {
          throw new NotImplementedException();
        }
      }

      ((FileCodeModel2)fileCodeModel).AddImportIfNeeded(importName);
    }

    private static void AddImports(object codeElement, AttributeDescription attribute)
    {
      // A null Imports list means there is nothing to add, and an empty one loops zero times.
      if (attribute.Imports == null)
      {
        return;
      }

      foreach (var importName in attribute.Imports)
      {
        AddImport(codeElement, importName);
      }
    }
  }
}

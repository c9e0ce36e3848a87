/*
 * Adds an attribute described by an AttributeDescription to a Visual Studio code-model target,
 * either a code element or a whole file, and then adds the namespace imports it lists. For most
 * element kinds the attribute is created through the AddAttribute call of the matching EnvDTE
 * code-model interface. Property accessors and parameters instead get bracketed source text
 * inserted at the element's start point. Imports are added through the file code model of the
 * target, or of a code element's project item. Unsupported targets raise NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using EnvDTE;
using PostSharp.VisualStudio.Services.Language;
using EnvDTE80;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    internal static class DteAttributeAdder
    {
        /// <summary>
        /// The attribute is created before the imports are added. Both steps receive the same
        /// target object, which must be a CodeElement or a FileCodeModel, or a
        /// NotImplementedException is thrown.
        /// </summary>
        public static void AddAttribute(object codeElement, AttributeDescription attribute)
        {
            CreateAttribute(codeElement, attribute);
            AddImports(codeElement, attribute);
        }

        private static void CreateAttribute(object element, AttributeDescription attribute)
        {
            CodeElement codeElement = element as CodeElement;
            FileCodeModel fileCodeModel = element as FileCodeModel;
            CodeAttribute ca = null;
            string arguments = null;
            var args = attribute.Arguments ?? ImmutableList<string>.Empty;
            // Positional arguments come first, then each property as Key=Value. Union drops
            // duplicate strings, so Arguments ["1", "1"] with Properties {Name: "x"} gives the
            // list 1, Name=x.
            var allArgs = args.Union((attribute.Properties ?? Enumerable.Empty<KeyValuePair<string, string>>()).Select(kv => string.Format("{0}={1}", kv.Key, kv.Value))).ToList();
            // The arguments string stays null when there is nothing to pass, and the cleanup at
            // the end of this method checks for that.
            if (allArgs.Any())
            {
                arguments = string.Join(", ", allArgs);
            }

            if (codeElement != null)
            {
                switch (codeElement.Kind)
                {
                    case vsCMElement.vsCMElementFunction:
                        CodeFunction2 methodImplementation = (CodeFunction2)codeElement;
                        // Property accessors are handled by text insertion, with newLine set so
                        // that the attribute can go on its own line.
                        if (methodImplementation.FunctionKind == vsCMFunction.vsCMFunctionPropertyGet || methodImplementation.FunctionKind == vsCMFunction.vsCMFunctionPropertySet)
                        {
                            CreateAttributeFromText(element, attribute, true);
                            return;
                        }

                        ca = (CodeAttribute)methodImplementation.AddAttribute(attribute.Name, arguments);
                        break;
                    case vsCMElement.vsCMElementClass:
                        CodeClass2 targetClass = (CodeClass2)codeElement;
                        ca = (CodeAttribute)targetClass.AddAttribute(attribute.Name, arguments);
                        break;
                    case vsCMElement.vsCMElementParameter:
                        // Parameters also get text insertion, written inline and followed by a
                        // single space.
                        CreateAttributeFromText(element, attribute, false);
                        return;
                    case vsCMElement.vsCMElementEvent:
                        CodeEvent targetEvent = (CodeEvent)codeElement;
                        ca = (CodeAttribute)targetEvent.AddAttribute(attribute.Name, arguments);
                        break;
                    case vsCMElement.vsCMElementVariable:
                        CodeVariable targetField = (CodeVariable)codeElement;
                        ca = (CodeAttribute)targetField.AddAttribute(attribute.Name, arguments);
                        break;
                    case vsCMElement.vsCMElementProperty:
                        CodeProperty targetProp = (CodeProperty)codeElement;
                        ca = (CodeAttribute)targetProp.AddAttribute(attribute.Name, arguments);
                        break;
                    case vsCMElement.vsCMElementStruct:
                        CodeStruct targetStruct = (CodeStruct)codeElement;
                        ca = (CodeAttribute)targetStruct.AddAttribute(attribute.Name, arguments);
                        break;
                    case vsCMElement.vsCMElementInterface:
                        CodeInterface codeInterface = (CodeInterface)codeElement;
                        ca = (CodeAttribute)codeInterface.AddAttribute(attribute.Name, arguments);
                        break;
                    default:
                        // Any other element kind, such as an enum or a namespace, throws.
                        throw new NotImplementedException();
                }
            }
            else if (fileCodeModel != null)
            {
                // A FileCodeModel target receives a file-level attribute.
                ca = (CodeAttribute)fileCodeModel.AddAttribute(attribute.Name, arguments);
            }
            else
            {
                throw new NotImplementedException();
            }

            // With no arguments, the generated attribute may end in an empty argument list. The
            // two characters before its end point are read and, if they are "()", removed, so
            // Serializable() becomes Serializable.
            if (string.IsNullOrEmpty(arguments))
            {
                EditPoint constructorEP = ca.EndPoint.CreateEditPoint();
                if (constructorEP.GetText(-2).Equals("()", StringComparison.OrdinalIgnoreCase))
                {
                    constructorEP.Delete(-2);
                }
            }
        }

        /// <summary>
        /// Builds the attribute as source text, such as [Name(1, Key=Value)], and inserts it at the
        /// element's start point, ahead of the existing code. Positional arguments are written in
        /// order and then the named ones, with no duplicate removal.
        /// </summary>
        private static void CreateAttributeFromText(object element, AttributeDescription attribute, bool newLine)
        {
            var codeElement = (CodeElement)element;
            EditPoint ep = codeElement.StartPoint.CreateEditPoint();
            var sb = new StringBuilder();
            sb.Append('[');
            sb.Append(attribute.Name);

            var positionalArgs = attribute.Arguments ?? ImmutableList<string>.Empty;
            var namedArgs = attribute.Properties;
            if (positionalArgs.Any() || (namedArgs != null && namedArgs.Count > 0))
            {
                sb.Append('(');
                // The flag turns true once any argument has been written, so every later argument,
                // positional or named, is preceded by a comma.
                var firstArg = false;
                foreach (var arg in positionalArgs)
                {
                    if (firstArg)
                    {
                        sb.Append(", ");
                    }
                    else
                    {
                        firstArg = true;
                    }

                    sb.Append(arg);
                }

                foreach (var kv in namedArgs ?? Enumerable.Empty<KeyValuePair<string, string>>())
                {
                    if (firstArg)
                    {
                        sb.Append(", ");
                    }
                    else
                    {
                        firstArg = true;
                    }

                    sb.Append(kv.Key);
                    sb.Append('=');
                    sb.Append(kv.Value);
                }

                sb.Append(')');
            }

            sb.Append(']');
            // When newLine is set and the element spans several lines, the attribute goes on its
            // own line. The new line is then padded to the element's starting display column,
            // which is 1-based, hence the minus one, so the original code keeps its indentation.
            // Otherwise a single space separates the attribute from the code.
            if (newLine && codeElement.StartPoint.Line != codeElement.EndPoint.Line)
            {
                sb.AppendLine();
                sb.Append(' ', ep.DisplayColumn - 1);
            }
            else
            {
                sb.Append(' ');
            }

            ep.Insert(sb.ToString());
        }

        /// <summary>
        /// Takes the file code model directly, or from a code element's project item, and asks it
        /// to add the import. Any other object type throws.
        /// </summary>
        private static void AddImport(object element, string importName)
        {
            FileCodeModel fileCodeModel = element as FileCodeModel;
            if (fileCodeModel == null)
            {
                var codeElement = element as CodeElement;
                if (codeElement != null)
                {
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
            // A null import list means there is nothing to add.
            if (attribute.Imports == null)
                return;

            foreach (var import in attribute.Imports)
            {
                AddImport(codeElement, import);
            }
        }
    }
}

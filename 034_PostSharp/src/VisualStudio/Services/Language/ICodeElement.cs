/*
 * Describes a code element by name, kind and declaration targets, with queries for its custom
 * attribute type names, reference-type fields and language adapter.
 */
using System.Collections.Generic;
using PostSharp.Extensibility;

namespace PostSharp.VisualStudio.Services.Language;

public enum CodeElementKind
{
    /// <summary>
    /// Unknown is 0, so an uninitialized CodeElementKind reads as Unknown.
    /// </summary>
    Unknown = 0,
    Namespace = 1,
    Type,
    Member,
    Parameter
}

public interface ICodeElement
{
    string Name { get; }

    string FullName { get; }

    CodeElementKind Kind { get; }

    bool IsString { get; }

    MulticastTargets DeclarationKind { get; }

    IEnumerable<string> GetCustomAttributeTypeNames();

    IEnumerable<ICodeElement> GetReferenceTypeFields();

    bool IsEnumerable();
    string DisplayName { get; }
    string DeclaringTypeDisplayName { get; }
    ILanguageAdapter LanguageAdapter { get; }
}

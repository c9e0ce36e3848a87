using PostSharp.VisualStudio.Model.Code;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PostSharp.VisualStudio.Services.Language;

/// <summary>
/// Gives access to language-specific services in PostSharp.
/// </summary>
public interface ILanguageAdapter
{
    /// <summary>
    /// Gets the user-visible name of the language
    /// </summary>
    string LanguageName { get; }

    /// <summary>
    /// Gets the default extension for a source file.
    /// </summary>
    string SourceCodeFileExtension { get; }

    string GetClassViewName(DeclarationInfo declaration, ClassViewNameOptions options);

    DeclarationKind GetDisplayDeclarationKind(DeclarationInfo declaration);
    ValueTask<ICodeEnhancer?> GetRewriterAsync(ICodeEnhancementSpec spec, CancellationToken cancellationToken);
}

[Flags]
public enum ClassViewNameOptions
{
    None = 0,
    SpaceAfterGenericParameter = 0x01,
    IgnoreParameters = 0x02,
    ForceParenthesis = 0x04,

    IgnoreNamespaces = 0x20,
    RemoveSpace = 0x40,
    IgnoreTypeAliases = 0x80,
    IgnoreDeclaringTypeOfMember = 0x100,
    IgnoreParametersOfThisProperty = 0x200,
    PrintParametersOfOperator = 0x400,
    AddSpace = 0x800,

    ClassViewMatchMode = IgnoreDeclaringTypeOfMember | AddSpace,
    ClassViewSearchMode = IgnoreDeclaringTypeOfMember | IgnoreParametersOfThisProperty
                          | PrintParametersOfOperator | AddSpace,
}

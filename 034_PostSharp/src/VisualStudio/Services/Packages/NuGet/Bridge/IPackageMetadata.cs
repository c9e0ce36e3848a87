/*
 * Read-only package metadata declared under a TypeMapping to the NuGet.Core type named in the
 * attribute: identity, version, descriptive text, people, URIs and license acceptance.
 */
using PostSharp.VisualStudio.Services.TypeForwarding;
using System;
using System.Collections.Generic;

namespace PostSharp.VisualStudio.Services.Packages.NuGet.Bridge;

[TypeMapping("NuGet.IPackageMetadata, NuGet.Core")]
internal interface IPackageMetadata
{
    string Id { get; }
    /// <summary>
    /// Uses the mapped SemanticVersion, not System.Version; that type's Version property yields the
    /// latter.
    /// </summary>
    SemanticVersion Version { get; }
    string Title { get; }
    IEnumerable<string> Authors { get; }
    IEnumerable<string> Owners { get; }
    Uri IconUrl { get; }
    Uri LicenseUrl { get; }
    Uri ProjectUrl { get; }
    bool RequireLicenseAcceptance { get; }
    string Description { get; }
    string Summary { get; }
    string ReleaseNotes { get; }
    string Language { get; }
    string Tags { get; }
    string Copyright { get; }
}

/*
 * Stores the registration-process customizations keyed by product family and returns the one
 * matching a requested family. When no customization was registered for that family, it returns
 * the shared NullLicenseRegistrationProcessCustomization instance. The map is built once in the
 * constructor and is never modified afterward.
 */
namespace PostSharp.Settings.Licensing
{
  using PostSharp.Patterns.Model;
  using PostSharp.Patterns.Threading;
  using PostSharp.Settings.Abstractions;
  using System;
  using System.Collections.Generic;
  using System.Collections.Immutable;
  
/// <summary>
/// All information that the code generated with a <see cref="T:PostSharp.Settings.Licensing.ILicenseRegistrationProcessCustomization" />
/// might need.
/// </summary>
[Immutable]
public sealed class LicenseRegistrationProcessCustomizations
{
[Child(ItemsRelationship = RelationshipKind.Reference)]
private readonly ImmutableDictionary<ProductFamily, ILicenseRegistrationProcessCustomization> customizations;

/// <summary>
/// Because it is built from an empty array, every GetCustomization call on this instance returns
/// the null customization.
/// </summary>
public static LicenseRegistrationProcessCustomizations Empty { get; }

static LicenseRegistrationProcessCustomizations()
{
Empty = new LicenseRegistrationProcessCustomizations( Array.Empty<ILicenseRegistrationProcessCustomization>() );}

public LicenseRegistrationProcessCustomizations(IEnumerable<ILicenseRegistrationProcessCustomization> customizations)
{
// Each item's ProductFamily becomes its key, so two items with the same family make
// ToImmutableDictionary throw.
this.customizations = customizations.ToImmutableDictionary<ILicenseRegistrationProcessCustomization, ProductFamily, ILicenseRegistrationProcessCustomization>((ILicenseRegistrationProcessCustomization x) => x.ProductFamily, (ILicenseRegistrationProcessCustomization x) => x);
}

public ILicenseRegistrationProcessCustomization GetCustomization(ProductFamily productFamily)
{
ILicenseRegistrationProcessCustomization customization;
// A missing family returns the fallback below rather than throwing or returning null.
if (customizations.TryGetValue(productFamily, out customization))
{
return customization;
}

return NullLicenseRegistrationProcessCustomization.Instance;
}
}
}

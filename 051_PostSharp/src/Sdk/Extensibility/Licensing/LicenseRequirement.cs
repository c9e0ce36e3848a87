/*
 * Pairs a LicensedFeatures flag set with a readable description, naming a capability that a
 * license has to provide. The internal static instances cover product capabilities. Several of
 * them use the same ProfessionalAspectFeatures flags and differ only in their description.
 */
namespace PostSharp.Sdk.Extensibility.Licensing
{
  public struct LicenseRequirement
  {
    internal static readonly LicenseRequirement BasicFeatures = new LicenseRequirement( Licensing.LicensedFeatures.BasicFeatures, "Basic Features" );


    /// <summary>
    /// These entries share the ProfessionalAspectFeatures flags and differ only in their text.
    /// </summary>
    internal static readonly LicenseRequirement CompositeAspects = new LicenseRequirement( LicensedFeatures.ProfessionalAspectFeatures, "Composite Aspects" );
    internal static readonly LicenseRequirement AspectDependencyFramework = new LicenseRequirement(LicensedFeatures.ProfessionalAspectFeatures, "Aspect Dependency Framework");

    internal static readonly LicenseRequirement AspectInheritance = new LicenseRequirement(LicensedFeatures.ProfessionalAspectFeatures, "Aspect Inheritance");
    internal static readonly LicenseRequirement EventInterception = new LicenseRequirement(LicensedFeatures.ProfessionalAspectFeatures, "Event Interception");
    internal static readonly LicenseRequirement ReflectionExtensions = new LicenseRequirement(LicensedFeatures.ProfessionalAspectFeatures, "Reflection Extensions");

    internal static readonly LicenseRequirement AspectOptimizer = new LicenseRequirement( Licensing.LicensedFeatures.AdaptiveCodeGeneration, "Aspect Optimizer" );
    internal static readonly LicenseRequirement VisualStudioExtension = new LicenseRequirement( Licensing.LicensedFeatures.VisualStudioExtension, "Visual Studio Extension" );
    internal static readonly LicenseRequirement Sdk = new LicenseRequirement(LicensedFeatures.Sdk, "SDK");

    internal static readonly LicenseRequirement Constraint = new LicenseRequirement( LicensedFeatures.ProfessionalAspectFeatures, "Constraints" );
    internal static readonly LicenseRequirement XmlMulticast = new LicenseRequirement(LicensedFeatures.ProfessionalAspectFeatures, "XML Multicasting");

    internal static readonly LicenseRequirement SyntaxService = new LicenseRequirement( LicensedFeatures.ProfessionalAspectFeatures, "Syntax Service" );



    /// <summary>
    /// The description is the enum's ToString: a single name, or comma-separated names for combined
    /// flags.
    /// </summary>
    public LicenseRequirement( LicensedFeatures features )
      : this( features, features.ToString() )
    {

    }

    /// <summary>
    /// Chaining to this() zero-initializes the struct, so its auto-implemented properties can be
    /// assigned in the constructor.
    /// </summary>
    public LicenseRequirement( LicensedFeatures features, string description )
      : this()
    {
      this.Description = description;
      this.Features = features;
    }

    /// <summary>
    /// The setters are private, so a requirement cannot change after construction.
    /// default(LicenseRequirement) has no flags and a null Description.
    /// </summary>
    public LicensedFeatures Features { get; private set; }
    public string Description { get; private set; }
  }
}

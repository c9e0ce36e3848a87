/*
 * Sets up advice analysis for location interception. Initialize maps four getters on the argument
 * objects to distinct bits, so that each call the base scan finds in an advice body clears that
 * bit from the body's optimizations. It then passes the attribute constructor and the enum
 * serialization type to the base Initialize. GetLocationInterceptionOptimizations reads the stored
 * value for a weaver.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;

internal class LocationInterceptionAdviceAnalyzer : AdviceAnalyzer
{
  /// <summary>
  /// 15 is the OR of the four lookup bits (1 | 2 | 4 | 8), and 3087 is 15 | 1024 | 2048.
  /// </summary>
  static readonly AdviceAnalyzerFlags analysisFlags =
    new AdviceAnalyzerFlags(
    15,
    1024,
    3087,
    2048,
      typeof (LocationInterceptionAdviceOptimizationAttribute));

  public LocationInterceptionAdviceAnalyzer()
    : base( analysisFlags )
  {
  }

  public override void Initialize( ModuleDeclaration module )
  {
    INamedType locationInterceptionArgs = (INamedType) module.FindType( typeof (LocationInterceptionArgs) );
    INamedType adviceArgs = (INamedType) module.FindType( typeof (AdviceArgs) );

    // Each lookup method must map to its own bit. If the body calls get_Location and
    // get_LocationName, for example, the accumulated flags are 1 | 2 = 3, and both bits are
    // removed from the result.
    this.MethodExecutionLookups.Add( module.FindMethod( locationInterceptionArgs, "get_Location" ), 1 );
    this.MethodExecutionLookups.Add( module.FindMethod( adviceArgs, "get_DeclarationIdentifier" ), 8 );
    this.MethodExecutionLookups.Add( module.FindMethod( locationInterceptionArgs, "get_LocationName" ), 2 );
    this.MethodExecutionLookups.Add( module.FindMethod( locationInterceptionArgs, "get_LocationFullName" ), 4 );

    INamedType optimizationAttribute = (INamedType) module.Cache.GetItem( () => module.FindType( typeof (LocationInterceptionAdviceOptimizationAttribute) ) );
    IMethod optimizationAttributeConstructor = module.FindMethod( optimizationAttribute, ".ctor" );

    SerializationType optimizationSerializationType =
      SerializationType.GetSerializationType(
        module.FindType( typeof(LocationInterceptionAdviceOptimizations) ) );

    this.Initialize( module, optimizationAttributeConstructor, optimizationSerializationType );
  }


  public static LocationInterceptionAdviceOptimizations GetLocationInterceptionOptimizations( AspectWeaver aspectWeaver, MethodDefDeclaration method )
  {
    // A null lookup becomes the enum's zero value.
    return (LocationInterceptionAdviceOptimizations) analysisFlags.GetOptimizations( aspectWeaver, method, true ).GetValueOrDefault();
  }
}

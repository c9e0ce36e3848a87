/*
 * Configures advice analysis for one advice kind. Initialize registers the AdviceArgs getters
 * whose calls the base scan records as used, then gives the base class the optimization attribute
 * constructor and the enum serialization type. GetCreateInstanceOptimizations reads a stored
 * result back for a weaver. Initialize has to run before Analyze, because Analyze builds its
 * attribute from the constructor that Initialize stores.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Internals;
using PostSharp.Sdk.AspectWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;

internal class CreateInstanceAdviceAnalyzer : AdviceAnalyzer
{
  /// <summary>
  /// The third number is the OR of the other three (513 | 1024 | 2048 = 3585), and 513 is the OR of
  /// the two lookup bits registered in Initialize (512 | 1).
  /// </summary>
  private static readonly AdviceAnalyzerFlags analysisFlags =
    new AdviceAnalyzerFlags( 513, 
    1024, 
    3585,
    2048,
      typeof (CreateInstanceOptimizationAttribute)) { CheckMethodSealed = false };

  public CreateInstanceAdviceAnalyzer()
    : base( analysisFlags )
  {
  }

  public override void Initialize( ModuleDeclaration module )
  {
    INamedType adviceArgs = (INamedType) module.FindType( typeof (AdviceArgs) );

    // Register the lookups.
    this.MethodExecutionLookups.Add( module.FindMethod( adviceArgs, "get_Instance" ), 512 );
    this.MethodExecutionLookups.Add( module.FindMethod( adviceArgs, "get_InstanceCredentials" ), 1 );
    
    INamedType optimizationAttribute = (INamedType)module.Cache.GetItem( () => module.FindType( typeof(CreateInstanceOptimizationAttribute)) );
    IMethod optimizationAttributeConstructor = module.FindMethod( optimizationAttribute, ".ctor" );
    SerializationType optimizationSerializationType =
      SerializationType.GetSerializationType( module.FindType( typeof (CreateInstanceOptimizations) ) );

    this.Initialize( module, optimizationAttributeConstructor, optimizationSerializationType );
  }

  public static CreateInstanceOptimizations GetCreateInstanceOptimizations( AspectWeaver aspectWeaver, MethodDefDeclaration method )
  {
    // When GetOptimizations returns null, the result becomes the enum's zero value.
    return (CreateInstanceOptimizations) analysisFlags.GetOptimizations( aspectWeaver, method, true ).GetValueOrDefault();
  }
}
